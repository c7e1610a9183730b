/*
 * Hides and shows the Rhino document objects that script inputs refer to, and tracks which of them
 * this class hid itself. The sources callback maps each parameter id to its object ids, and
 * SyncReferences turns those into the watched set, hiding new ones while AutoHide is on and
 * handling ids that are no longer referenced. Document events for watched objects, along with each
 * Publish, call Queue, which coalesces them into one Changed event raised on the next idle.
 * Objects recorded as owned are shown again on Dispose unless KeepHiddenOnRelease is set.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace QuickSet.Runtime;

/// <summary>
/// Visibility state for referenced inputs. Hiding uses RhinoDoc.Objects.Hide().
/// </summary>
public sealed class InputGeometryVisibility : IDisposable
{
  private readonly RhinoDoc _doc;
  private readonly Func<Dictionary<Guid, List<Guid>>> _sources;
  private readonly HashSet<Guid> _watched = [];
  /// <summary>
  /// Holds only the objects this class hid. An object that was already hidden is never added, so it
  /// is not shown later by release or Dispose.
  /// </summary>
  private readonly HashSet<Guid> _ownedHidden = [];
  /// <summary>
  /// _changing is true while SetObjects runs, so the attribute events caused by its own hide and
  /// show calls are ignored.
  /// </summary>
  private bool _changing, _queued, _disposed, _initialized;

  public bool AutoHide { get; private set; }
  public bool IsInitialized => _initialized;
  /// Dispose() leaves owned hidden objects hidden.
  public bool KeepHiddenOnRelease { get; set; }
  public event Action? Changed;

  public InputGeometryVisibility(RhinoDoc doc, Func<Dictionary<Guid, List<Guid>>> sources)
  {
    _doc = doc;
    _sources = sources;
    RhinoDoc.ModifyObjectAttributes += AttributesChanged;
    RhinoDoc.LayerTableEvent += LayerChanged;
    RhinoDoc.DeleteRhinoObject += ObjectChanged;
    RhinoDoc.UndeleteRhinoObject += ObjectChanged;
  }

  public (int Count, int Hidden) Read(Guid parameter)
  {
    // Duplicate ids and deleted or missing objects are left out of both counts. For example, ids
    // [a, a, b] with b deleted give (1, 0) when a is visible.
    if (!_sources().TryGetValue(parameter, out var ids))
      return (0, 0);
    var objects = ids.Distinct().Select(id => _doc.Objects.FindId(id))
      .Where(obj => obj is not null && !obj.IsDeleted)
      .ToList();
    return (objects.Count, objects.Count(obj => !obj!.Visible));
  }

  public void Initialize(bool autoHide)
  {
    // Only the first call applies autoHide. Later calls just publish the current state.
    if (!_initialized)
    {
      _initialized = true;
      AutoHide = autoHide;
      SyncReferences();
      if (autoHide) SetObjects(_watched, true);
    }
    Publish();
  }

  public void SyncReferences()
  {
    if (_disposed) return;
    var next = _sources().Values.SelectMany(ids => ids).Where(id => id != Guid.Empty).ToHashSet();
    if (!_watched.SetEquals(next)) Queue();
    var removed = _ownedHidden.Where(id => !next.Contains(id)).ToArray();
    // Released ids are either forgotten while they stay hidden, or shown again.
    if (KeepHiddenOnRelease) _ownedHidden.ExceptWith(removed);
    else SetObjects(removed, false);
    if (AutoHide) SetObjects(next.Except(_watched), true);
    _watched.Clear();
    _watched.UnionWith(next);
  }

  public void SetAutoHide(bool hide)
  {
    _initialized = true;
    // References are synced while the old AutoHide value still holds, and then the new value is
    // applied to every watched object.
    SyncReferences();
    AutoHide = hide;
    SetObjects(_watched, hide);
    Publish();
  }

  public void SetInputHidden(Guid parameter, bool hide)
  {
    SyncReferences();
    // A manual per-input change turns AutoHide off.
    AutoHide = false;
    _initialized = true;
    if (_sources().TryGetValue(parameter, out var ids))
      SetObjects(ids, hide);
    Publish();
  }

  private void SetObjects(IEnumerable<Guid> ids, bool hide)
  {
    _changing = true;
    try
    {
      // The ids are copied first because the caller can pass _ownedHidden itself, which this loop
      // changes.
      foreach (var id in ids.Distinct().ToArray())
      {
        var obj = _doc.Objects.FindId(id);
        if (obj is null || obj.IsDeleted)
          _ownedHidden.Remove(id);
        else if (hide)
        {
          if (!obj.IsHidden)
          {
            // The object is deselected before it is hidden.
            obj.Select(false);
            if (_doc.Objects.Hide(id, true)) _ownedHidden.Add(id);
          }
        }
        else
        {
          // This shows any hidden object, even one that was already hidden before this class hid
          // it.
          if (obj.IsHidden) _doc.Objects.Show(id, true);
          _ownedHidden.Remove(id);
        }
      }
    }
    finally { _changing = false; }
  }

  private void AttributesChanged(object? sender, RhinoModifyObjectAttributesEventArgs e)
  {
    if (_changing || e.Document.RuntimeSerialNumber != _doc.RuntimeSerialNumber || !_watched.Contains(e.RhinoObject.Id)) return;
    // Only changes to mode, visibility or layer matter. Such a change on a watched object ends
    // ownership, so this class will not show that object again.
    if (e.OldAttributes.Mode == e.NewAttributes.Mode && e.OldAttributes.Visible == e.NewAttributes.Visible && e.OldAttributes.LayerIndex == e.NewAttributes.LayerIndex) return;
    _ownedHidden.Remove(e.RhinoObject.Id);
    Queue();
  }

  private void LayerChanged(object? sender, LayerTableEventArgs e) { if (e.Document.RuntimeSerialNumber == _doc.RuntimeSerialNumber && _watched.Count > 0) Queue(); }
  private void ObjectChanged(object? sender, RhinoObjectEventArgs e)
  {
    if (e.TheObject?.Document?.RuntimeSerialNumber == _doc.RuntimeSerialNumber && _watched.Contains(e.ObjectId)) Queue();
  }

  private void Queue()
  {
    if (_queued || _disposed) return;
    _queued = true;
    RhinoApp.Idle += Flush;
  }

  private void Flush(object? sender, EventArgs e)
  {
    RhinoApp.Idle -= Flush;
    _queued = false;
    if (_disposed) return;
    // If any watched object is visible, AutoHide is reset to false.
    if (AutoHide && _watched.Any(id => _doc.Objects.FindId(id)?.Visible is true)) AutoHide = false;
    Changed?.Invoke();
  }

  private void Publish()
  {
    Queue();
    _doc.Views.Redraw();
  }

  public void Dispose()
  {
    _disposed = true;
    RhinoDoc.ModifyObjectAttributes -= AttributesChanged;
    RhinoDoc.LayerTableEvent -= LayerChanged;
    RhinoDoc.DeleteRhinoObject -= ObjectChanged;
    RhinoDoc.UndeleteRhinoObject -= ObjectChanged;
    RhinoApp.Idle -= Flush;
    // Event handlers are removed before objects are shown. With _disposed already set, nothing
    // further is queued.
    if (!KeepHiddenOnRelease) SetObjects(_ownedHidden, false);
    _ownedHidden.Clear(); _watched.Clear(); Changed = null;
  }
}
