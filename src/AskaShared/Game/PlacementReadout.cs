using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using SSSGame;

namespace AskaShared.Game
{
    /// <summary>
    /// Shows a placement's live values among its own prompts, in the game's button size, while the tool
    /// is held.
    ///
    /// <para>
    /// The game's prompt slots named during a placement tool's widget refresh are collected, so the
    /// values can be laid out as rows of the same list.
    /// </para>
    /// </summary>
    public static class PlacementReadout
    {
        /// <summary>
        /// The game's padding between rows, as a fraction of one row's height. Only used where no second
        /// row can be measured, which in practice is a tool held alone with no other prompt in the list.
        /// </summary>
        private const float SingleRowGap = 0.15f;

        private static ManualLogSource _log;
        private static string _mod;
        private static Func<string> _text;

        /// <summary>
        /// These are the slots named during the most recent widget refresh.
        /// </summary>
        private static readonly List<InteractSlot> Rows = new List<InteractSlot>();
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
        /// <summary>
        /// Only names set between a refresh's prefix and postfix are recorded. Slots named at any
        /// other time are ignored.
        /// </summary>
        private static bool _collecting;
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _corners;

        private static GameObject _label;
        private static TMP_Text _labelText;
        private static IntPtr _labelSource;
        private static string _shown;

        public const string Separator = "     ";

        /// <summary>Patches the game's own prompt-building methods.</summary>
        public static void Patch(Harmony harmony, ManualLogSource log, string mod)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _mod = mod ?? throw new ArgumentNullException(nameof(mod));

            // Both tool types share the same hooks, on their
            // RefreshWidgetData(IInteractionWidgetProvider) overload.
            foreach (Type tool in new[] { typeof(SplinePlacementTool), typeof(DynamicDimensionsPlacementTool) })
            {
                harmony.Patch(
                    AccessTools.DeclaredMethod(tool, "RefreshWidgetData",
                        new[] { typeof(IInteractionWidgetProvider) }),
                    prefix: Hook(nameof(BeforeRefreshWidgetData)),
                    postfix: Hook(nameof(AfterRefreshWidgetData)));
            }

            // SetInteractionName takes its string by ref, so the by-ref type is needed to match
            // it.
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(InteractSlot), nameof(InteractSlot.SetInteractionName),
                    new[] { typeof(string).MakeByRefType() }),
                postfix: Hook(nameof(AfterSetInteractionName)));
        }

        /// <summary>From the equip, and from a settings change while held.</summary>
        public static void Begin(Func<string> text) => _text = text ?? throw new ArgumentNullException(nameof(text));

        /// <summary>From <c>OnDestroy</c>.</summary>
        public static void End()
        {
            _text = null;
            DestroyLabel();
        }

        /// <summary>
        /// Every frame: while a readout is begun, keeps a copy of the top prompt row one row above it,
        /// showing the readout's text, and hides it while no row shows.
        /// </summary>
        public static void Tick()
        {
            if (_text == null) return;

            try
            {
                InteractSlot top = TopRow(out Vector3 pitch);
                if (top == null)
                {
                    Show(false);
                    return;
                }

                // A new top row is copied afresh, so the copy always looks like the row it sits on.
                if (_label == null || top.Pointer != _labelSource) CopyRow(top);
                if (_labelText == null)
                {
                    Show(false);
                    LogError("the top prompt row has no text to copy");
                    return;
                }

                _label.transform.position = top.transform.position + pitch;
                string text = _text();
                // The text is set only when it changes, so the row is not laid out again every frame.
                if (text != _shown)
                {
                    _labelText.text = text;
                    _shown = text;
                }
                Show(true);
            }
            catch (Exception ex)
            {
                Show(false);
                LogError($"tick threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void CopyRow(InteractSlot top)
        {
            DestroyLabel();
            Transform source = top.transform;
            _label = UnityEngine.Object.Instantiate(top.gameObject, source.parent);
            _label.name = _mod + "_Readout";
            _labelSource = top.Pointer;

            Transform copy = _label.transform;
            _labelText = Counterpart<TMP_Text>(source, copy, top.GetComponentInChildren<TMP_Text>(true));
            // The copy's other parts, such as its key icon, are hidden. A child that is or holds
            // the text stays.
            for (int i = 0; i < copy.childCount; i++)
            {
                Transform child = copy.GetChild(i);
                if (_labelText == null || PathFrom(child, _labelText.transform) == null) Hide(child);
            }
        }

        /// <summary>Starts collecting the slots the game names during a widget refresh.</summary>
        public static void BeforeRefreshWidgetData()
        {
            _collecting = true;
            // The list is cleared so slots from an earlier refresh don't linger.
            Rows.Clear();
        }

        public static void AfterRefreshWidgetData()
        {
            _collecting = false;
        }

        public static void AfterSetInteractionName(InteractSlot __instance)
        {
            if (_collecting) Rows.Add(__instance);
        }

        /// <returns>The row above every other prompt shown, and one row's height apart</returns>
        private static InteractSlot TopRow(out Vector3 pitch)
        {
            pitch = Vector3.zero;
            InteractSlot top = null, next = null;
            for (int i = 0; i < Rows.Count; i++)
            {
                InteractSlot row = Rows[i];
                // Destroyed or hidden slots are not rows.
                if (row == null || !row.gameObject.activeInHierarchy) continue;
                // This tracks the highest and second-highest rows by world y. A new top pushes the
                // old top down to second.
                if (top == null || row.transform.position.y > top.transform.position.y)
                {
                    next = top;
                    top = row;
                }
                else if (next == null || row.transform.position.y > next.transform.position.y)
                {
                    next = row;
                }
            }

            if (top == null) return null;

            if (next != null)
            {
                // For example, a top at y 100 and the next row at y 70 give a pitch of (0, 30, 0).
                pitch = top.transform.position - next.transform.position;
                return top;
            }

            // A tool held alone: one prompt and nothing to measure against, so step by that prompt's
            // own height plus the game's padding between rows.
            if (_corners == null) _corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            top.GetComponent<RectTransform>().GetWorldCorners(_corners);
            // Corner 0 is bottom-left and corner 1 is top-left, so this is the row's height plus
            // padding. For example, a height of 40 gives 46.
            pitch = (_corners[1] - _corners[0]) * (1f + SingleRowGap);
            return top;
        }

        /// <summary>The copy of a component on the other panel, where there is one to copy.</summary>
        private static T Counterpart<T>(Transform sourceRoot, Transform copyRoot, Component original)
            where T : Component
        {
            if (original == null) return null;

            string path = PathFrom(sourceRoot, original.transform);
            // An empty path means the original is the source root itself. A null path means it
            // isn't under it.
            Transform copy = path == null ? null : path.Length == 0 ? copyRoot : copyRoot.Find(path);
            return copy != null ? copy.GetComponent<T>() : null;
        }

        /// <returns>The path from <paramref name="root"/> to <paramref name="at"/>, or null</returns>
        private static string PathFrom(Transform root, Transform at)
        {
            string path = "";
            while (at != null)
            {
                // Native pointers are compared because two interop wrappers can stand for the same
                // transform.
                if (at.Pointer == root.Pointer) return path;
                // The path is built from the leaf upward, and the root is excluded. This gives the
                // "A/B/Label" form that Transform.Find expects.
                path = path.Length == 0 ? at.name : at.name + "/" + path;
                at = at.parent;
            }

            return null;
        }

        /// <summary>Makes a component invisible without disabling it.</summary>
        private static void Hide(Component component)
        {
            if (component == null) return;

            // An existing CanvasGroup is reused, so repeated hides don't add more groups.
            CanvasGroup group = component.gameObject.GetComponent<CanvasGroup>()
                                ?? component.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
        }

        private static void Show(bool visible)
        {
            // SetActive is called only when the state actually changes.
            if (_label != null && _label.activeSelf != visible) _label.SetActive(visible);
        }

        private static void DestroyLabel()
        {
            // Destroy takes effect at the end of the frame, but the fields are cleared now so the
            // next label is built afresh.
            if (_label != null) UnityEngine.Object.Destroy(_label);
            _label = null;
            _labelText = null;
            _labelSource = IntPtr.Zero;
            _shown = null;
        }

        private static HarmonyMethod Hook(string name) =>
            new HarmonyMethod(AccessTools.DeclaredMethod(typeof(PlacementReadout), name));

        private static void LogError(string message)
        {
            // Each distinct message is logged once. Messages that differ in their text are each
            // logged.
            if (LoggedErrors.Add(message)) _log.LogError($"[{_mod}][readout] {message}");
        }
    }
}
