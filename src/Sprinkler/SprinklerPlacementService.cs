/*
 * Creates a sprinkler family instance at each given point, hosting it on the room's level when
 * that level resolves. It records success or failure per point instead of stopping at the first
 * error. Because it modifies the document, it must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace RvtToCAD.Sprinkler;

internal static class SprinklerPlacementService
{
    internal static PlacementExecutionResult PlaceValidated(
        Document doc,
        Room room,
        FamilySymbol sprinklerType,
        IReadOnlyList<XYZ> placementPoints)
    {
        // A family symbol must be active before instances of it can be created.
        if (!sprinklerType.IsActive)
        {
            sprinklerType.Activate();
        }

        var placed = 0;
        var failed = 0;
        var attempts = new List<PlacementAttempt>();
        var level = doc.GetElement(room.LevelId) as Level;

        foreach (var point in placementPoints)
        {
            try
            {
                // Uses the level-based overload when the room's level resolves and the unhosted
                // overload otherwise.
                if (level is not null)
                {
                    doc.Create.NewFamilyInstance(point, sprinklerType, level, StructuralType.NonStructural);
                }
                else
                {
                    doc.Create.NewFamilyInstance(point, sprinklerType, StructuralType.NonStructural);
                }

                placed++;
                attempts.Add(new PlacementAttempt(point, true, null));
            }
            catch (Exception ex)
            {
                failed++;
                attempts.Add(new PlacementAttempt(point, false, ex.Message));
            }
        }

        return new PlacementExecutionResult
        {
            Placed = placed,
            Failed = failed,
            Attempts = attempts
        };
    }
}
