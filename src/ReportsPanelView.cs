/*
 * Drives a registry-editor style report browser. Each refresh takes the reports service from the
 * current game context, resolves the selected key, and flattens the visible key tree into
 * treeEntries. It then draws the tree rows, the value rows for the selection and a
 * backslash-separated path. Rows are cloned lazily from disabled templates and reused by index,
 * and extras are hidden rather than destroyed. Tree rows report clicks back by entry index, so
 * treeEntries must keep the order in which rows were drawn until the next refresh. Refreshes run
 * on enable, on a timer, on a context or language change, and after every click.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The My Computer screen: a hand-made collapsible folder tree from tree row clones, a
    /// stacked list of values for the selected folder from value row clones, and a path readout in
    /// the window status bar.
    /// </summary>
    public sealed class ReportsPanelView : MonoBehaviour
    {
        /// <summary>
        /// Id used for the My Computer root row, which has no ReportsKey; it goes into selectedId
        /// and collapsedIds like any key id, and collapsing it hides the whole tree.
        /// </summary>
        private const string MyComputerId = "";

        /// <summary>
        /// GetPooledRow positions every clone from this template; with no template assigned, no
        /// tree rows are drawn at all.
        /// </summary>
        [SerializeField, Tooltip("Disabled tree row used as the template for every visible tree node. Clones stack below its position.")]
        private ReportsTreeRowView treeRowTemplate = null;
        [SerializeField, Tooltip("Disabled value row used as the template for every value of the selected key. Clones stack below its position.")]
        private ReportsValueRowView valueRowTemplate = null;
        [SerializeField, Tooltip("Status bar label that shows the selected key path.")]
        private TMP_Text statusText = null;
        [SerializeField, Tooltip("Icon of the My Computer root node.")]
        private Sprite computerIconSprite = null;
        [SerializeField, Tooltip("Icon of a key that is not selected.")]
        private Sprite closedFolderSprite = null;
        [SerializeField, Tooltip("Icon of the selected key.")]
        private Sprite openFolderSprite = null;
        [SerializeField, Min(0.1f), Tooltip("Seconds between value refreshes while the panel is open.")]
        private float refreshIntervalSeconds = 1f;

        /// <summary>
        /// Row pools indexed by position: tree row i shows treeEntries[i], value row 0 shows the
        /// default value, and value row i + 1 shows the selected key's value i.
        /// </summary>
        private readonly List<ReportsTreeRowView> treeRows = new List<ReportsTreeRowView>();
        private readonly List<ReportsValueRowView> valueRows = new List<ReportsValueRowView>();
        /// <summary>
        /// Flattened pre-order list rebuilt by RenderTree; SelectEntry and ToggleEntry map a
        /// clicked row's index back through it.
        /// </summary>
        private readonly List<TreeEntry> treeEntries = new List<TreeEntry>();
        /// <summary>
        /// Ids of collapsed nodes, compared ordinally; a collapsed node is still listed, but its
        /// descendants are not.
        /// </summary>
        private readonly HashSet<string> collapsedIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly StringBuilder pathBuilder = new StringBuilder();
        /// <summary>
        /// First row of every value list; its DisplayValue is localized again on each render, so a
        /// language change reaches it.
        /// </summary>
        private readonly ReportsValue defaultValue = new ReportsValue
        {
            ValueId = "default",
            NameLocKey = "reports.value.default",
            TooltipLocKey = "reports.tooltip.default",
            Type = ReportsValueType.String,
        };

        private IDisposable languageChangedSubscription;
        private InternetCafeGameContext context;
        /// <summary>
        /// Id of the selected key or of the root row; it is reset to Income when the id no longer
        /// resolves to a visible key.
        /// </summary>
        private string selectedId = "Income";
        private bool initialized;
        /// <summary>
        /// Set by a context or language change so that the next Update refreshes without waiting
        /// for the timer.
        /// </summary>
        private bool refreshQueued;
        private float refreshTimerSeconds;

        /// <summary>
        /// The templates are hidden before the first render, the language subscription dropped by
        /// OnDisable is re-created, and the context is fetched fresh because OnDisable cleared it.
        /// </summary>
        private void OnEnable()
        {
            EnsureInitialized();
            BindLanguageChanged();
            context = GetCurrentContext();
            Refresh();
        }

        /// <summary>
        /// Selection and collapsed ids are kept, so reopening the panel shows the same folder and
        /// tree shape.
        /// </summary>
        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            context = null;
        }

        private void Update()
        {
            // The context is compared by reference every frame, and a change forces a refresh on
            // this tick.
            InternetCafeGameContext current = GetCurrentContext();
            if (!ReferenceEquals(current, context))
            {
                context = current;
                refreshQueued = true;
            }

            // Retries the subscription every frame while it is missing, which happens when no game
            // root existed at enable time.
            if (languageChangedSubscription == null)
            {
                BindLanguageChanged();
            }

            // Unscaled time keeps values refreshing while Time.timeScale is zero. With the default
            // interval of 1, a refresh fires once the accumulated time reaches one second.
            refreshTimerSeconds += Time.unscaledDeltaTime;
            if (refreshQueued || refreshTimerSeconds >= refreshIntervalSeconds)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Returns null unless a game root exists and has a context, so callers must handle a
        /// missing context.
        /// </summary>
        private static InternetCafeGameContext GetCurrentContext()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;
        }

        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // With control-character parsing off, a path such as a backslash followed by a key
            // name starting with n is shown literally instead of becoming a line break.
            if (statusText != null)
            {
                statusText.parseCtrlCharacters = false;
            }

            // Templates are only cloned, never shown; disabling them keeps them out of the stacked
            // list.
            if (treeRowTemplate != null && treeRowTemplate.gameObject.activeSelf)
            {
                treeRowTemplate.gameObject.SetActive(false);
            }

            if (valueRowTemplate != null && valueRowTemplate.gameObject.activeSelf)
            {
                valueRowTemplate.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Any earlier subscription is disposed first, so at most one handler is registered; the
        /// handler only sets a flag and leaves the work to Update.
        /// </summary>
        private void BindLanguageChanged()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => refreshQueued = true)
                : null;
        }

        private void Refresh()
        {
            // The flag and timer are cleared before the reports check, so a refresh that finds no
            // reports waits a full interval before trying again, and the rows keep their last
            // drawn state.
            refreshQueued = false;
            refreshTimerSeconds = 0f;

            ReportsService reports = context != null ? context.Reports : null;
            if (reports == null)
            {
                return;
            }

            // Resolution can reset selectedId, so it runs before the tree is drawn; this way the
            // highlighted row matches the values shown.
            ReportsKey selected = ResolveSelection(reports);
            if (selected != null)
            {
                reports.Refresh(selected);
            }

            RenderTree(reports);
            RenderValues(selected);
            RenderStatus(selected);
        }

        /// <summary>
        /// Returns null for the root row. Otherwise the selection is kept only while its key exists
        /// and is visible. If not, it falls back to Income without a visibility check, and that key
        /// may itself be null, leaving the value pane empty.
        /// </summary>
        private ReportsKey ResolveSelection(ReportsService reports)
        {
            if (selectedId == MyComputerId)
            {
                return null;
            }

            if (reports.TryGetKey(selectedId, out ReportsKey key) && IsVisible(key))
            {
                return key;
            }

            selectedId = "Income";
            reports.TryGetKey(selectedId, out key);
            return key;
        }

        /// <summary>
        /// A key is visible only when the root is expanded, the key reports IsVisible, and no
        /// ancestor is collapsed or hidden; the key's own collapsed state does not matter here.
        /// </summary>
        private bool IsVisible(ReportsKey key)
        {
            if (collapsedIds.Contains(MyComputerId) || !key.IsVisible)
            {
                return false;
            }

            for (ReportsKey ancestor = key.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (collapsedIds.Contains(ancestor.Id) || !ancestor.IsVisible)
                {
                    return false;
                }
            }

            return true;
        }

        private void RenderTree(ReportsService reports)
        {
            // Entry 0 is always the My Computer row at depth 0; the service root follows at depth
            // 1 only while My Computer is expanded.
            treeEntries.Clear();
            treeEntries.Add(new TreeEntry { Key = null, Depth = 0, IsLastSibling = true });
            if (!collapsedIds.Contains(MyComputerId))
            {
                AddTreeEntry(reports.Root, 1, true, 0);
            }

            for (int i = 0; i < treeEntries.Count; i++)
            {
                ReportsTreeRowView row = GetPooledRow(treeRows, treeRowTemplate, i);
                // A null row means there is no template, and the remaining entries stay undrawn.
                if (row == null)
                {
                    break;
                }

                TreeEntry entry = treeEntries[i];
                string entryId = entry.Key != null ? entry.Key.Id : MyComputerId;
                // The My Computer row always counts as having children, so its box stays
                // available; other rows need at least one visible child.
                bool hasChildren = entry.Key == null || HasVisibleChild(entry.Key);
                bool expanded = !collapsedIds.Contains(entryId);
                bool selected = entryId == selectedId;
                // Only the selected key shows the open folder; expanded or collapsed state does
                // not change the icon.
                Sprite icon = entry.Key == null
                    ? computerIconSprite
                    : (selected ? openFolderSprite : closedFolderSprite);
                string label = Loc.Get(entry.Key != null ? entry.Key.NameLocKey : "reports.tree.my_computer");
                row.Render(i, entry.Depth, hasChildren, expanded, entry.IsLastSibling, entry.ContinuingColumns, icon, label, selected);
            }

            HideUnusedRows(treeRows, treeEntries.Count);
        }

        private static bool HasVisibleChild(ReportsKey key)
        {
            IReadOnlyList<ReportsKey> children = key.Children;
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i].IsVisible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the key, then recurses depth first into its visible children, so entries come out
        /// in display order. A collapsed key is still added, but its children are skipped.
        /// </summary>
        private void AddTreeEntry(ReportsKey key, int depth, bool isLastSibling, int continuingColumns)
        {
            treeEntries.Add(new TreeEntry
            {
                Key = key,
                Depth = depth,
                IsLastSibling = isLastSibling,
                ContinuingColumns = continuingColumns,
            });

            if (collapsedIds.Contains(key.Id))
            {
                return;
            }

            // Bit n of the mask means the line in depth column n must pass through the rows below.
            // A node that is not the last of its siblings sets its own column bit for its whole
            // subtree. For example, a non-last node at depth 2 gives its children the mask 0b100,
            // so every descendant row draws a guide line in column 2.
            int childColumns = isLastSibling ? continuingColumns : continuingColumns | (1 << depth);
            IReadOnlyList<ReportsKey> children = key.Children;
            // The last visible child is found first, so that it gets the closing elbow rather than
            // a later hidden child.
            int lastVisible = -1;
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i].IsVisible)
                {
                    lastVisible = i;
                }
            }

            for (int i = 0; i <= lastVisible; i++)
            {
                if (children[i].IsVisible)
                {
                    AddTreeEntry(children[i], depth + 1, i == lastVisible, childColumns);
                }
            }
        }

        private void RenderValues(ReportsKey selected)
        {
            // No value rows are shown for the root selection. If the default row can't be made,
            // usedCount stays 0 and the loop never runs.
            int usedCount = 0;
            if (selected != null)
            {
                ReportsValueRowView defaultRow = GetPooledRow(valueRows, valueRowTemplate, 0);
                if (defaultRow != null)
                {
                    defaultValue.DisplayValue = Loc.Get("reports.data.none");
                    defaultRow.Render(defaultValue);
                    usedCount = 1;
                }

                IReadOnlyList<ReportsValue> values = selected.Values;
                // usedCount advances together with i, so after a break it counts only the rows
                // actually rendered, and HideUnusedRows hides the rest.
                for (int i = 0; usedCount > 0 && i < values.Count; i++, usedCount++)
                {
                    ReportsValueRowView row = GetPooledRow(valueRows, valueRowTemplate, usedCount);
                    if (row == null)
                    {
                        break;
                    }

                    row.Render(values[i]);
                }
            }

            HideUnusedRows(valueRows, usedCount);
        }

        /// <summary>
        /// Writes the root label and then each key name from the top ancestor down, separated by
        /// backslashes. For keys named A then B this gives root\A\B; with no selection only the
        /// root label remains. The text is assigned only when it changed.
        /// </summary>
        private void RenderStatus(ReportsKey selected)
        {
            if (statusText == null)
            {
                return;
            }

            pathBuilder.Clear();
            pathBuilder.Append(Loc.Get("reports.tree.my_computer"));
            AppendKeyPath(selected);
            string text = pathBuilder.ToString();
            if (!string.Equals(statusText.text, text, StringComparison.Ordinal))
            {
                statusText.text = text;
            }
        }

        /// <summary>
        /// Recurses to the parent before appending, so the names come out root-first.
        /// </summary>
        private void AppendKeyPath(ReportsKey key)
        {
            if (key == null)
            {
                return;
            }

            AppendKeyPath(key.Parent);
            pathBuilder.Append('\\').Append(Loc.Get(key.NameLocKey));
        }

        /// <summary>
        /// Grows the pool with clones until index exists, then activates and returns that row. Each
        /// clone is shifted down by whole template heights: the clone created while the pool holds
        /// 2 rows sits two heights below the template. Tree row clones get their click callbacks
        /// once, here. Returns null when no template is assigned.
        /// </summary>
        private T GetPooledRow<T>(List<T> pool, T template, int index) where T : Component
        {
            if (template == null)
            {
                return null;
            }

            while (pool.Count <= index)
            {
                T clone = Instantiate(template, template.transform.parent);
                clone.name = template.name + "_" + pool.Count.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                if (clone is ReportsTreeRowView treeRow)
                {
                    treeRow.Initialize(SelectEntry, ToggleEntry);
                }

                if (template.transform is RectTransform templateRect && clone.transform is RectTransform cloneRect)
                {
                    cloneRect.anchoredPosition = templateRect.anchoredPosition - new Vector2(0f, templateRect.rect.height * pool.Count);
                }

                pool.Add(clone);
            }

            T row = pool[index];
            if (!row.gameObject.activeSelf)
            {
                row.gameObject.SetActive(true);
            }

            return row;
        }

        /// <summary>
        /// Rows are deactivated, not destroyed, so the pool never shrinks and rows are reused when
        /// counts grow again.
        /// </summary>
        private static void HideUnusedRows<T>(List<T> pool, int usedCount) where T : Component
        {
            for (int i = usedCount; i < pool.Count; i++)
            {
                if (pool[i].gameObject.activeSelf)
                {
                    pool[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Clicking the already selected row does nothing; otherwise the new id is stored and the
        /// panel redraws at once.
        /// </summary>
        private void SelectEntry(int index)
        {
            if (index < 0 || index >= treeEntries.Count)
            {
                return;
            }

            ReportsKey key = treeEntries[index].Key;
            string id = key != null ? key.Id : MyComputerId;
            if (id == selectedId)
            {
                return;
            }

            selectedId = id;
            Refresh();
        }

        private void ToggleEntry(int index)
        {
            if (index < 0 || index >= treeEntries.Count)
            {
                return;
            }

            ReportsKey key = treeEntries[index].Key;
            string id = key != null ? key.Id : MyComputerId;
            // A successful Remove means the node was collapsed and is now expanded. Otherwise the
            // node is collapsed, and a selection inside it moves to the node, so ResolveSelection
            // doesn't throw away a selection that just became hidden.
            if (!collapsedIds.Remove(id))
            {
                collapsedIds.Add(id);
                if (IsSelectionInside(key))
                {
                    selectedId = id;
                }
            }

            Refresh();
        }

        /// <summary>
        /// Checks whether the selected key lies strictly below the collapsed one. Collapsing My
        /// Computer contains every key selection. A key is not inside itself, so collapsing the
        /// selected node keeps the selection. Returns false when the selected id no longer
        /// resolves.
        /// </summary>
        private bool IsSelectionInside(ReportsKey collapsed)
        {
            if (selectedId == MyComputerId)
            {
                return false;
            }

            if (collapsed == null)
            {
                return true;
            }

            ReportsService reports = context != null ? context.Reports : null;
            if (reports == null || !reports.TryGetKey(selectedId, out ReportsKey selected))
            {
                return false;
            }

            for (ReportsKey ancestor = selected.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor == collapsed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One row of the flattened tree. Key is null only for My Computer, and ContinuingColumns
        /// is the bitmask built in AddTreeEntry.
        /// </summary>
        private struct TreeEntry
        {
            public ReportsKey Key;
            public int Depth;
            public bool IsLastSibling;
            public int ContinuingColumns;
        }
    }
}
