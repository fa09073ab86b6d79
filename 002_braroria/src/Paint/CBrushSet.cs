using System.Windows.Forms;
using System.Drawing;

namespace braroria.Paint
{
    /// <summary>
    /// Class for represent a set of brushes used for paint some grid row
    /// </summary>
    public class CBrushSet
    {
        /// <summary>
        /// Public and mutable so a subclass can swap brushes per row in GetRowPaintColors.
        /// </summary>
        public Brush ForeBrush;
        public Brush BackBrush;

        /// <summary>
        /// Ctor from a fore adn a background colors
        /// </summary>
        /// <param name="aForeColor"></param>
        /// <param name="aBackColor"></param>
        public CBrushSet(Color aForeColor, Color aBackColor)
        {
            // These brushes are created here and owned by the set; nothing in the class disposes
            // them.
            ForeBrush = new SolidBrush(aForeColor);
            BackBrush = new SolidBrush(aBackColor);
        }

        /// <summary>
        /// Construct from existing brushes
        /// </summary>
        /// <param name="aForeBrush"></param>
        /// <param name="aBackBrush"></param>
        public CBrushSet(Brush aForeBrush, Brush aBackBrush)
        {
            // The given brushes are stored as references, so the caller keeps ownership.
            ForeBrush = aForeBrush;
            BackBrush = aBackBrush;
        }
    };

}; // end of namespace
