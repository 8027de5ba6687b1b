/*
 * Keeps a host-only undo history of object edits. Each entry pairs a check that the object still
 * looks as the edit left it with an action that puts the earlier state back. Tick clears the whole
 * history when the local player stops being host or when the active scene, level generator or room
 * changes. It also drops entries whose object is destroyed, dead or inactive. Record and Undo call
 * Tick first, so they never act on stale entries, and DrawPanel shows the undo button for the
 * object selected in ItemEditor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RepoGeral
{
internal static class EditHistory
{
    /// <summary>
    /// One recorded edit. Matches is asked before Restore runs, so an object that changed since the
    /// edit is never rolled back over newer state.
    /// </summary>
    private sealed class Change
    {
        internal PhysGrabObject Target;
        internal string Label;
        internal Func<bool> Matches;
        internal Action Restore;
    }
    private static readonly List<Change> changes = new List<Change>();
    /// <summary>
    /// Scene handle, level generator and room captured by the last Reset; Tick compares all three
    /// and clears the history on any mismatch.
    /// </summary>
    private static int scene;
    private static LevelGenerator level;
    private static object room;
    public static void Initialize(ConfigFile config, ManualLogSource log)
    {
        Reset();
    }
    private static void Reset()
    {
        changes.Clear();
        scene = (int)SceneManager.GetActiveScene().handle;
        level = LevelGenerator.Instance;
        room = PhotonNetwork.CurrentRoom;
    }
    public static void Tick()
    {
        if (!RuntimeSupport.IsHost || scene != (int)SceneManager.GetActiveScene().handle || level != LevelGenerator.Instance || room != PhotonNetwork.CurrentRoom)
        {
            Reset();
            return;
        }
        // Unity's bool conversion is false for destroyed objects, so entries for deleted, dead or
        // disabled objects are pruned here.
        changes.RemoveAll(c => !c.Target || c.Target.dead || !c.Target.gameObject.activeInHierarchy);
    }
    public static void Record(PhysGrabObject target, string label, Func<bool> stillMatches, Action restore)
    {
        Tick();
        if (!RuntimeSupport.IsHost || !target || stillMatches == null || restore == null) return;
        // Caps each object at 8 entries by dropping its oldest first: with 8 already stored, the
        // first goes, so a 9th edit leaves edits 2 to 9.
        while (changes.Count(c => c.Target == target) >= 8)
        {
            changes.Remove(changes.First(c => c.Target == target));
        }
        // Global cap of 64, applied after the per-object trim: the oldest entry of any object is
        // dropped, so the list never grows past 64.
        if (changes.Count >= 64) changes.RemoveAt(0);
        changes.Add(new Change { Target = target, Label = label, Matches = stillMatches, Restore = restore });
    }
    public static bool HasUndo(PhysGrabObject target)
    {
        return RuntimeSupport.IsHost && target && changes.Any(c => c.Target == target);
    }
    public static string UndoLabel(PhysGrabObject target)
    {
        // Same newest-entry lookup that Undo uses, so the label always names the edit that would
        // be reverted.
        Change last = changes.LastOrDefault(c => c.Target == target);
        return last != null ? "Desfazer " + last.Label : "Nenhum ajuste para desfazer";
    }
    public static bool Undo(PhysGrabObject target)
    {
        // Tick runs first so entries from an earlier scene or from removed objects are gone before
        // the lookup.
        Tick();
        RuntimeSupport.RequireHost();
        Change last = changes.LastOrDefault(c => c.Target == target);
        if (last == null)
        {
            RuntimeSupport.Status = "Nenhum ajuste reversível salvo para este objeto.";
            return false;
        }
        try
        {
            // A failed check means restoring would overwrite later changes, so every entry for
            // this object is discarded instead.
            if (!last.Matches())
            {
                changes.RemoveAll(c => c.Target == target);
                RuntimeSupport.Status = "O objeto mudou depois da edição. Histórico descartado para preservar o estado atual.";
                return false;
            }
            // Removed before Restore runs. If Restore throws, the catch below clears the object's
            // remaining entries and rethrows.
            changes.Remove(last);
            last.Restore();
            RuntimeSupport.Status = "Ajuste desfeito: " + last.Label + ".";
            return true;
        }
        catch
        {
            changes.RemoveAll(c => c.Target == target);
            throw;
        }
    }
    public static void DrawPanel()
    {
        if (ItemEditor.SelectedObject)
            HudTheme.Button(EditHistory.UndoLabel(ItemEditor.SelectedObject), () => EditHistory.Undo(ItemEditor.SelectedObject), EditHistory.HasUndo(ItemEditor.SelectedObject));
    }
    public static void Shutdown()
    {
        changes.Clear();
    }
}
}
