/*
 * Deletes the source objects of a bake, but only when the bake result checks out: the number of
 * baked ids must match the expected output count, no output may have failed, and every baked id
 * must still resolve in the document. Each remaining input is checked against its own lock and
 * reference flags and against those of its layer and every ancestor layer before it is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace QuickSet.Runtime
{
    internal static class BakeInputCleanup
    {
        /// <summary>
        /// Deletes the original inputs only after every expected output baked successfully.
        /// Baked objects and inputs that are locked or referenced (directly or through a layer) are kept.
        /// </summary>
        public static int DeleteAfterSuccessfulBake(
            RhinoDoc doc,
            IEnumerable<Guid> inputs,
            IReadOnlyCollection<Guid> baked,
            int expected,
            int failed)
        {
            // An empty bake also returns here, so baking nothing never removes inputs. Example:
            // expected 3, failed 0, three baked ids, but one id no longer found in the document,
            // so the call returns 0 and every input stays.
            if (expected == 0 || failed != 0 || baked.Count != expected
                || baked.Any(id => id == Guid.Empty || doc.Objects.FindId(id) == null))
            {
                return 0;
            }

            // Baked ids are excluded from the inputs, so an object that is both an input and an
            // output of this bake is never deleted.
            var protectedIds = baked.ToHashSet();
            int deleted = 0;
            // Distinct stops a repeated input id from being handled twice, and Guid.Empty entries
            // are skipped.
            foreach (var id in inputs.Distinct().Where(id => id != Guid.Empty && !protectedIds.Contains(id)))
            {
                var obj = doc.Objects.FindId(id);
                // Inputs already gone from the document are skipped and not counted.
                if (obj is null) continue;

                bool protectedObject = obj.IsLocked || obj.IsReference;
                var layer = doc.Layers[obj.Attributes.LayerIndex];
                // Records visited layer ids so the walk stops if a parent chain leads back to a
                // layer already seen.
                var seen = new HashSet<Guid>();
                while (layer is not null && seen.Add(layer.Id))
                {
                    protectedObject |= layer.IsLocked || layer.IsReference;
                    layer = layer.ParentLayerId == Guid.Empty
                        ? null
                        : doc.Layers.FindId(layer.ParentLayerId);
                }
                // One locked or referenced ancestor layer is enough to keep the object. The return
                // value counts only objects that were actually deleted.
                if (protectedObject)
                {
                    RhinoApp.WriteLine("QuickSet: kept a locked or referenced input object.");
                }
                else if (doc.Objects.Delete(obj, quiet: true, ignoreModes: true)) deleted++;
                else RhinoApp.WriteLine("QuickSet: an input object could not be deleted (it may be locked or referenced).");
            }
            return deleted;
        }
    }
}
