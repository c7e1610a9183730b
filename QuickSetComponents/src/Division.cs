using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace QuickSet.Components;

// Where the Division components cut a face: iso-curves spaced by a distance in model units.
internal static class Division
{
    internal static bool IsPositiveFinite(double value)
    {
        return PenroseRectangleComponent.IsPositiveFinite(value);
    }

    // The iso-curves that cut the face every distanceU across U and every distanceV across V, measured along its middle iso-curves. Strict keeps the spacing and lets the last piece come out short; otherwise the pieces are evened out. Align sends distanceU to whichever direction runs horizontally and measures the vertical one from the bottom; fromEnd measures both from their far ends. Null when the face can't be measured, empty when there is nothing to cut.
    internal static List<Curve> FaceCutters(BrepFace face, double distanceU, double distanceV, bool strictU, bool strictV, bool align, bool fromEnd, double tolerance)
    {
        var domainU = face.Domain(0);
        var domainV = face.Domain(1);
        var alongU = face.IsoCurve(0, domainV.Mid);
        var alongV = face.IsoCurve(1, domainU.Mid);

        if (alongU == null || alongV == null)
        {
            return null;
        }

        var fromEndU = fromEnd;
        var fromEndV = fromEnd;

        if (align)
        {
            var u = alongU.PointAtEnd - alongU.PointAtStart;
            var v = alongV.PointAtEnd - alongV.PointAtStart;

            // V runs horizontally when it climbs less for its length than U does.
            if (Math.Abs(v.Z) * u.Length < Math.Abs(u.Z) * v.Length)
            {
                (distanceU, distanceV) = (distanceV, distanceU);
                (strictU, strictV) = (strictV, strictU);
                fromEndU = u.Z < 0.0;
            }
            else
            {
                fromEndV = v.Z < 0.0;
            }
        }

        var cutters = new List<Curve>();

        // Cutting across U takes iso-curves in direction 1 at U parameters along alongU, and the
        // reverse for V.
        if (!AddCutters(face, alongU, 1, distanceU, strictU, fromEndU, tolerance, cutters)
         || !AddCutters(face, alongV, 0, distanceV, strictV, fromEndV, tolerance, cutters))
        {
            return null;
        }

        return cutters;
    }

    // The face's iso-curves in direction isoDirection, crossing `along` at each step of the spacing.
    private static bool AddCutters(BrepFace face, Curve along, int isoDirection, double distance, bool strict, bool fromEnd, double tolerance, List<Curve> cutters)
    {
        var length = along.GetLength();

        // The negated test also rejects a NaN length.
        if (!(length > tolerance))
        {
            return false;
        }

        // For length 10, distance 3 and tolerance 0.01: strict gives ceil(9.99 / 3) = 4 pieces
        // with cuts at 3, 6 and 9. Otherwise it gives round(3.33) = 3 pieces of 3.33. Subtracting
        // the tolerance stops a length of 9 from making a sliver. A single piece makes no cutters.
        var pieces = strict ? (int)Math.Ceiling((length - tolerance) / distance) : Math.Max(1, (int)Math.Round(length / distance));
        var step = strict ? distance : length / pieces;

        for (var i = 1; i < pieces; i++)
        {
            // If one position has no parameter, the whole face gets no cutters.
            if (!along.LengthParameter(fromEnd ? length - i * step : i * step, out var parameter))
            {
                return false;
            }

            cutters.Add(face.IsoCurve(isoDirection, parameter));
        }

        return true;
    }
}
