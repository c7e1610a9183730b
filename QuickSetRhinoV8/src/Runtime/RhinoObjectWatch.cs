/*
 * Maps deletions, undeletions, replacements and purges of chosen Rhino objects to callbacks on the
 * host parameters those objects feed. The constructor fixes the document and the two callbacks,
 * Follow adds object ids, and Start subscribes to the static RhinoDoc events. Each handler keeps
 * only events from that document, and Touched then turns a watched id into parameter ids through
 * the lookup. Dispose unsubscribes and empties the watch list, so a later Start needs new Follow
 * calls before anything is reported.
 */
using QuickSet;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace QuickSet.Runtime
{
    /// <summary>
    /// Watches the active Rhino document for changes to objects that feed host parameters, and tells the
    /// caller which host parameters those changes affect.
    /// </summary>
    public sealed class RhinoObjectWatch : IDisposable
    {
        /// <summary>
        /// Returns the parameter ids an object feeds; a null result means nothing is reported.
        /// </summary>
        private readonly Func<Guid, IReadOnlyList<Guid>> _feedsFor;
        private readonly Action<Guid> _onParamAffected;

        /// <summary>
        /// Keeps Start and Dispose from subscribing or unsubscribing twice.
        /// </summary>
        private bool _listening;
        /// <summary>Which document's objects are watched. Events fire for every open document;
        /// Grasshopper only runs against the active one.</summary>
        private readonly uint _documentSerial;

        private readonly HashSet<Guid> _watched = new HashSet<Guid>();

        public RhinoObjectWatch(Func<Guid, IReadOnlyList<Guid>> feedsFor, Action<Guid> onParamAffected)
        {
            _feedsFor = feedsFor ?? throw new ArgumentNullException(nameof(feedsFor));
            _onParamAffected = onParamAffected ?? throw new ArgumentNullException(nameof(onParamAffected));
            // With no active document the serial is 0, and Ours then rejects every event.
            _documentSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
        }

        /// <summary>Adds the given objects to those being watched.</summary>
        public void Follow(IEnumerable<Guid> objectIds)
        {
            // A null list is ignored, and ids already watched are simply kept.
            if (objectIds == null)
                return;
            foreach (var id in objectIds)
                _watched.Add(id);
        }

        public void Forget(Guid objectId)
        {
            _watched.Remove(objectId);
        }

        public void Start()
        {
            if (_listening)
                return;
            _listening = true;
            RhinoDoc.DeleteRhinoObject += OnDeleted;
            RhinoDoc.UndeleteRhinoObject += OnUndeleted;
            RhinoDoc.ReplaceRhinoObject += OnReplaced;
            RhinoDoc.PurgeRhinoObject += OnPurged;
        }

        public void Dispose()
        {
            if (!_listening)
                return;
            _listening = false;
            RhinoDoc.DeleteRhinoObject -= OnDeleted;
            RhinoDoc.UndeleteRhinoObject -= OnUndeleted;
            RhinoDoc.ReplaceRhinoObject -= OnReplaced;
            RhinoDoc.PurgeRhinoObject -= OnPurged;
            _watched.Clear();
        }

        private bool Ours(RhinoDoc doc)
        {
            return _documentSerial != 0u && doc != null && doc.RuntimeSerialNumber == _documentSerial;
        }

        private void OnDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (Ours(e.TheObject?.Document))
                Touched(e.ObjectId);
        }

        private void OnUndeleted(object sender, RhinoObjectEventArgs e)
        {
            if (Ours(e.TheObject?.Document))
                Touched(e.ObjectId);
        }

        private void OnPurged(object sender, RhinoObjectEventArgs e)
        {
            if (Ours(e.TheObject?.Document))
                Touched(e.ObjectId);
        }

        private void OnReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!Ours(e.Document))
                return;
            // Both the replaced object's id and, when it differs, the new object's id count as touched.
            Touched(e.ObjectId);
            // If the replacement keeps the same id, only that id is checked. A different new id is
            // checked too, but it is reported only if it is also being watched.
            var neu = e.NewRhinoObject?.Id ?? Guid.Empty;
            if (neu != Guid.Empty && neu != e.ObjectId)
                Touched(neu);
        }

        private void Touched(Guid objectId)
        {
            // Empty or unwatched ids are ignored.
            if (objectId == Guid.Empty || !_watched.Contains(objectId))
                return;

            var affected = _feedsFor(objectId);
            if (affected == null)
                return;
            foreach (var paramId in affected)
            {
                try
                {
                    _onParamAffected(paramId);
                }
                catch (Exception ex)
                {
                    // A failing callback is logged, and the remaining parameters are still
                    // notified.
                    Logger.Log($"Could not note a change to {paramId}: {ex.Message}");
                }
            }
        }
    }
}
