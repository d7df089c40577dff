/*
 * Builds a closed GraphicsPath for a rounded rectangle from four 90-degree corner arcs, clockwise
 * from the top-left; GDI+ joins each arc to the next with a straight edge, and the caller owns the
 * returned path.
 */
using System.Drawing.Drawing2D;

namespace _lanbeTo
{
    public static class RoundedRectangle
    {
        // the outline of a rectangle whose corners are quarter circles of the given radius.
        public static GraphicsPath Create(int pX, int pY, int pWidth, int pHeight, int pRadius)
        {
            int lDiameter = 2 * pRadius;
            GraphicsPath lPath = new GraphicsPath();
            // Each arc sits in a square one diameter wide; for 0,0,100,50 with radius 10, the
            // squares start at (0,0), (80,0), (80,30) and (0,30).
            lPath.AddArc(pX, pY, lDiameter, lDiameter, 180, 90);
            lPath.AddArc(pX + pWidth - lDiameter, pY, lDiameter, lDiameter, 270, 90);
            lPath.AddArc(pX + pWidth - lDiameter, pY + pHeight - lDiameter, lDiameter, lDiameter, 0, 90);
            lPath.AddArc(pX, pY + pHeight - lDiameter, lDiameter, lDiameter, 90, 90);
            lPath.CloseFigure();
            return lPath;
        }
    }
}
