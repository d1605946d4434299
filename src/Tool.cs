namespace BelmeNia
{
    /// <summary>書く物。</summary>
    public enum Tool
    {
        /// <summary>
        /// This order must match the handling in App; the Toolbar buttons are keyed by value.
        /// </summary>
        Pen,       // ペン（ドラッグで線）
        Marker,    // 蛍光ペン（太くて半透明）
        Arrow,     // 矢印
        Line,      // 直線
        Rect,      // 四角（ふち）
        Ellipse,   // 丸（ふち）
        Text,      // 文字（クリックして書く）
        Number,    // 番号（クリックごとに 1,2,3…）
        Eraser,    // 消しゴム（引いたところだけ消す）
        Spot,      // スポットライト（指したところだけ見せる）
    }
}
