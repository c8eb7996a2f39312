using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle;

/// <summary>
/// One row of a <see cref="Dunk98Menu"/>: a command (Activate), an option with a value to step
/// (Value and Change), or both. <see cref="LabelKey"/> resolves through <see cref="Loc"/> at build time.
/// </summary>
internal sealed class Dunk98MenuItem
{
    public string LabelKey;
    public bool Enabled = true;
    public Func<string> Value;
    public Action Activate;
    public Action<int> Change;

    internal Image Bar;
    internal TextMeshProUGUI LabelText;
    internal TextMeshProUGUI ValueText;
    internal Dunk98Hotspot Hotspot;

    public static Dunk98MenuItem Command(string labelKey, Action activate, bool available = true) => new Dunk98MenuItem { LabelKey = labelKey, Activate = activate, Enabled = available };
    public static Dunk98MenuItem Option(string labelKey, Func<string> value, Action<int> change, bool available = true) => new Dunk98MenuItem { LabelKey = labelKey, Value = value, Change = change, Enabled = available };
}

/// <summary>
/// A list of menu rows with a highlight bar: hover or arrow to a row, click or press Enter to activate
/// it, and left/right to change its value. Mouse and keyboard share each row's Activate/Change.
/// </summary>
internal sealed class Dunk98Menu
{
    private readonly Dunk98SoundBoard sound;
    public readonly List<Dunk98MenuItem> Items = new List<Dunk98MenuItem>();
    public int Selected;
    private int pendingClick = -1;

    public Dunk98Menu(Dunk98SoundBoard sound) => this.sound = sound;

    public Dunk98Menu Add(Dunk98MenuItem item) { Items.Add(item); return this; }

    public Dunk98MenuItem Current => Selected >= 0 && Selected < Items.Count ? Items[Selected] : null;

    /// <summary>Builds a hotspot with a label, and a value text for option rows, per item. An option row's
    /// label takes the <c>valueSplit</c> fraction of the row width and the value the rest.</summary>
    public void Build(Transform parent, TMP_FontAsset font, float fontSize, float x, float y, float width, float rowHeight, float valueSplit, bool centred = false)
    {
        ClampSelection();
        for (int i = 0; i < Items.Count; i++)
        {
            Dunk98MenuItem item = Items[i];
            float rowTop = y + i * rowHeight;
            // The 2 px taken off the row height leaves a gap between adjacent bars.
            item.Hotspot = Dunk98Ui.Hotspot($"Row{i}", parent, x, rowTop, width, rowHeight - 2.0f);
            item.Bar = item.Hotspot.GetComponent<Image>();
            // Copies the loop variable so each row's hover and click lambdas see their own index,
            // not the final value of i.
            int index = i;
            item.Hotspot.Hovered = () => Hover(index);
            item.Hotspot.Clicked = () => Click(index);

            bool hasValue = item.Value != null;
            float labelWidth = hasValue ? width * valueSplit : width;
            TextAlignmentOptions labelAlignment = centred && !hasValue ? TextAlignmentOptions.Center : TextAlignmentOptions.Left;
            // The label sits 12 px in and stops 4 px short of its share of the row.
            item.LabelText = Dunk98Ui.FitLabel("Label", item.Hotspot.transform, font, fontSize, fontSize * 0.5f, Dunk98Ui.Text, labelAlignment, 12.0f, 0.0f, labelWidth - 16.0f, rowHeight - 2.0f, Loc.Get(item.LabelKey));
            item.LabelText.fontStyle = FontStyles.UpperCase;
            if (hasValue)
            {
                // The value text exists only for rows with a Value at build time. Refresh relies
                // on this to call Value safely.
                item.ValueText = Dunk98Ui.FitLabel("Value", item.Hotspot.transform, font, fontSize, fontSize * 0.5f, Dunk98Ui.Text, TextAlignmentOptions.Center, labelWidth, 0.0f, width - labelWidth - 8.0f, rowHeight - 2.0f, string.Empty);
                item.ValueText.fontStyle = FontStyles.UpperCase;
            }
        }
        Refresh();
    }

    /// <summary>Recolours every bar, label and value and refreshes the value texts: the selected enabled
    /// row is highlighted, disabled rows are dimmed, and changeable values are shown with arrows.</summary>
    public void Refresh()
    {
        for (int i = 0; i < Items.Count; i++)
        {
            Dunk98MenuItem item = Items[i];
            if (item.Bar == null) continue;
            // A selected but disabled row, possible when nothing is enabled, gets no highlight.
            bool active = i == Selected && item.Enabled;
            item.Bar.color = active ? Dunk98Ui.Highlight : Dunk98Ui.Clear;
            Color32 label = !item.Enabled ? Dunk98Ui.TextDisabled : active ? Dunk98Ui.HighlightText : Dunk98Ui.Text;
            item.LabelText.color = label;
            if (item.ValueText != null)
            {
                item.ValueText.color = !item.Enabled ? Dunk98Ui.TextDisabled : active ? Dunk98Ui.HighlightText : Dunk98Ui.Highlight;
                // Value is called on every refresh, so it should stay cheap.
                string value = item.Value();
                item.ValueText.text = item.Enabled && item.Change != null
                    ? Loc.Format("caldara.menu.value_arrows", value)
                    : value;
            }
        }
    }

    /// <summary>Arrow keys move and change; Enter activates (a row without an action steps its value
    /// instead). Returns true when an action row fired.</summary>
    public bool HandleKeys(Dunk98Keys keys)
    {
        // A click queued since the last call takes priority over all keys this frame. Bounds and
        // Enabled are checked again because items can change in between.
        if (pendingClick >= 0)
        {
            int index = pendingClick;
            pendingClick = -1;
            if (index < Items.Count && Items[index].Enabled)
            {
                Selected = index;
                return ActivateCurrent();
            }
        }
        // Only one key is handled per call, in the order Up, Down, Left, Right, Enter. Enter does
        // not auto-repeat.
        if (keys.WasPressedOrRepeated(Dunk98Key.Up)) Move(-1);
        else if (keys.WasPressedOrRepeated(Dunk98Key.Down)) Move(1);
        else if (keys.WasPressedOrRepeated(Dunk98Key.Left)) ChangeCurrent(-1);
        else if (keys.WasPressedOrRepeated(Dunk98Key.Right)) ChangeCurrent(1);
        else if (keys.WasPressed(Dunk98Key.Enter)) return ActivateCurrent();
        return false;
    }

    private void Move(int direction)
    {
        int count = Items.Count;
        // Tries each other row in turn and skips disabled ones. If none is enabled, the selection
        // stays, and an empty list does nothing.
        for (int step = 1; step <= count; step++)
        {
            // The double modulo keeps negative indexes in range. Selected 0, direction -1 and
            // count 4 give 3.
            int candidate = ((Selected + direction * step) % count + count) % count;
            if (Items[candidate].Enabled)
            {
                if (candidate != Selected) { Selected = candidate; sound?.MenuMove(); Refresh(); }
                break;
            }
        }
    }

    private void ChangeCurrent(int direction)
    {
        Dunk98MenuItem item = Current;
        if (item == null || !item.Enabled || item.Change == null) return;
        // The move sound plays before Change runs, even if Change leaves the value as it was.
        sound?.MenuMove();
        item.Change(direction);
        Refresh();
    }

    private bool ActivateCurrent()
    {
        Dunk98MenuItem item = Current;
        if (item == null || !item.Enabled) return false;
        if (item.Activate != null) { sound?.MenuSelect(); item.Activate(); return true; }
        // Stepping a value returns false, so the caller treats only Activate rows as fired.
        ChangeCurrent(1);           // Enter steps a changeable row
        return false;
    }

    private void Hover(int index)
    {
        if (index == Selected || index < 0 || index >= Items.Count || !Items[index].Enabled) return;
        Selected = index;
        sound?.MenuMove();
        Refresh();
    }

    private void Click(int index)
    {
        if (index < 0 || index >= Items.Count || !Items[index].Enabled) return;
        // Deferring the click lets the caller get the fired result from HandleKeys, as with Enter.
        pendingClick = index;               // activated on the next HandleKeys
    }

    private void ClampSelection()
    {
        if (Items.Count == 0) { Selected = 0; return; }
        Selected = Mathf.Clamp(Selected, 0, Items.Count - 1);
        // If the clamped row is disabled, the first enabled row is selected. If none is enabled,
        // the clamped index stays.
        if (!Items[Selected].Enabled)
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Enabled) { Selected = i; break; }
    }

    internal void DebugClick(int index) => Click(index);

    internal void DebugHover(int index) => Hover(index);
}
