/*
 * Pairs a Revit color with a representation ID string, both set by the constructor and kept as
 * public, writable fields.
 */
using Autodesk.Revit.DB;


namespace Schaltschrank
{
    public class ShapeProperties
    {
        // Farbe der Form
        public Color Color;
        // Represantion ID
        public string RepresentationId;


        // constructor
        public ShapeProperties(Color color, string representationId)
        {
            this.Color = color;
            this.RepresentationId = representationId;

        }
    }
}
