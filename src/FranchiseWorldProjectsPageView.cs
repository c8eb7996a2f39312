using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Projects tab: the project list, each card with its own state and build button. The cards are
    /// accordion rows: a click on any header opens that one and closes the others, and the cards stack one
    /// below the other from their own live heights, so no card overlaps its neighbour.
    /// </summary>
    public sealed class FranchiseWorldProjectsPageView : MonoBehaviour, IFranchiseWorldPage
    {
        /// <summary>
        /// The array index is the project index passed to each tile, so the order must match the
        /// catalog.
        /// </summary>
        [SerializeField]
        [Tooltip("Project tiles in catalog order (Atlantic Cable, Pacific Cable, Satellite, Open 24 Hours).")]
        private FranchiseWorldProjectTileView[] tiles = Array.Empty<FranchiseWorldProjectTileView>();
        [SerializeField]
        [Min(0f)]
        [Tooltip("Top of the first card, in page units from the page's top (under the page header).")]
        private float firstCardY = 112f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Gap between two cards.")]
        private float cardGap = 12f;

        private FranchiseWorldPanelView panel;
        /// <summary>
        /// -1 means no card has been chosen yet; Render picks one.
        /// </summary>
        private int openProject = -1;

        /// <summary>The open card (-1 before the first render; the first not-built project then).</summary>
        public int OpenProject
        {
            get { return openProject; }
        }

        /// <summary>Gives each tile its project and header-click handler, and registers the tiles' build buttons with the panel.</summary>
        public void Bind(FranchiseWorldPanelView owner)
        {
            panel = owner;
            for (int i = 0; i < tiles.Length; i++)
            {
                if (tiles[i] == null)
                {
                    continue;
                }
                // A null slot is skipped but keeps its index, so later tiles still get their own
                // project.
                tiles[i].Initialize(i, Open);
                panel.RegisterActionButton(tiles[i].BuildButton);
            }
        }

        /// <summary>Forgets the open card; the next render opens the first not-built project.</summary>
        private void OnEnable()
        {
            // Each time the tab is shown again, the first not-built project is reopened.
            openProject = -1;
        }

        /// <summary>Opens one card (a header click on a not-open card) and asks the panel for a full refresh.</summary>
        public void Open(int project)
        {
            // A click on the open card's header does nothing, so exactly one card stays open.
            if (project < 0 || project >= tiles.Length || project == openProject)
            {
                return;
            }
            openProject = project;
            if (panel != null)
            {
                // A full refresh, because closed cards skipped their body and may be stale.
                panel.RequestRefresh(true);
            }
        }

        /// <summary>Forgets the cached labels (language change).</summary>
        public void ForgetText()
        {
            for (int i = 0; i < tiles.Length; i++)
            {
                if (tiles[i] != null)
                {
                    tiles[i].ForgetText();
                }
            }
        }

        /// <summary>Renders the cards and stacks them from their own heights.</summary>
        public void Render(bool full)
        {
            FranchiseWorldPanelSource source = panel != null ? panel.Source : null;
            if (source == null)
            {
                return;
            }
            // No open card yet: the first project that is not built, else the first one.
            if (openProject < 0 || openProject >= tiles.Length)
            {
                openProject = 0;
                for (int p = 0; p < tiles.Length; p++)
                {
                    if (!source.Sim.State.Projects[p])
                    {
                        openProject = p;
                        break;
                    }
                }
                full = true;
            }
            float y = firstCardY;
            for (int i = 0; i < tiles.Length; i++)
            {
                FranchiseWorldProjectTileView tile = tiles[i];
                if (tile == null)
                {
                    continue;
                }
                // Set before Render, because both the tile's Render and its Height read the open
                // state.
                tile.SetOpen(i == openProject);
                tile.Render(source, full);
                RectTransform rect = (RectTransform)tile.transform;
                // Read after Render, since Height depends on the built state that Render sets.
                float height = tile.Height;
                if (!Mathf.Approximately(rect.anchoredPosition.y, -y) || !Mathf.Approximately(rect.sizeDelta.y, height))
                {
                    // Cards stack downward from the top. With the defaults, a closed first card
                    // puts the second at 112 + 128 + 12 = 252.
                    rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
                    rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
                }
                // Null slots take no space in the stack.
                y += height + cardGap;
            }
        }
    }
}
