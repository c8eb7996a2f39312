using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The franchise world block in the Statistics tab.
    ///
    /// The block is cloned from the statistics layout: the nearest active header panel and divider
    /// above the machines row template, then the row template itself. The row template's first two
    /// label-value pairs become the cafes and countries rows; two more pairs are cloned from the
    /// second pair and shifted down one row step each for languages and franchise income, and the
    /// panel grows by those two rows. Any further texts in the template are hidden.
    ///
    /// The titles take the `franchiseworld.stats.*` keys; the clones' LocalizedTextView components
    /// are stripped. Every value is only written on change.
    /// </summary>
    public sealed class FranchiseWorldStatisticsGroup
    {
        const float RowStep = 55f;   // vertical distance between two rows
        const int RowCount = 4;      // cafes, countries, languages, Franchise income

        TMP_Text title;               // the cloned header's text (built group only)
        readonly TMP_Text[] labels = new TMP_Text[RowCount]; // the label of each row (built group only)
        readonly TMP_Text[] values = new TMP_Text[RowCount]; // the value of each row (built group only)
        readonly List<GameObject> parts = new List<GameObject>(3); // title panel, divider, data panel (built group only)

        bool labelsShown;            // header and row captions written
        bool incomeShown;            // franchise income written at least once
        int shownCafes = -1;         // last shown cafe count
        int shownCountries = -1;     // last shown countries count
        int shownLanguages = -1;     // last shown languages count
        BigDouble shownIncome = new BigDouble(-1.0); // last shown Franchise income

        /// <summary>
        /// A destroyed title panel counts as unbuilt.
        /// </summary>
        public bool IsBuilt => parts.Count > 0 && parts[0] != null;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Clones the header panel, the divider and the machines row template of the statistics
        /// layout, appends them at the end of the layout and sets the header icon.
        /// Nothing is cloned when the statistics layout is gone.
        /// </summary>
        public bool TryBuild(StatisticsHudView view, Sprite headerIcon)
        {
            if (IsBuilt) return true;
            // Drop entries of a destroyed earlier build, so the new clones become parts[0..2].
            Release();

            var valueRow = view != null ? view.MachinesRowsTemplate : null;
            var layout = valueRow != null ? valueRow.parent : null;
            if (layout == null) return false;

            Transform headerTemplate = null;
            Transform dividerTemplate = null;
            // Walk up from the row template. The first active childless Image is the divider. The
            // first active sibling carrying a text is the header and ends the walk, so both are
            // the nearest ones above the row.
            for (int i = valueRow.GetSiblingIndex() - 1; i >= 0 && headerTemplate == null; i--)
            {
                var child = layout.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (child.childCount == 0 && child.GetComponent<Image>() != null) // the panel-shaped divider
                    dividerTemplate = dividerTemplate != null ? dividerTemplate : child;
                else if (child.GetComponentInChildren<TMP_Text>(true) != null)     // the gametext header panel
                    headerTemplate = child;
            }
            // Without both templates nothing is cloned, and the build can be tried again later.
            if (headerTemplate == null || dividerTemplate == null) return false;

            var titleObject = Clone(headerTemplate.gameObject, layout, "FranchiseWorldStatsTitlePanel");
            var dividerObject = Clone(dividerTemplate.gameObject, layout, "FranchiseWorldStatsDivider");
            var panelObject = Clone(valueRow.gameObject, layout, "FranchiseWorldStatsPanel");
            parts.Add(titleObject);
            parts.Add(dividerObject);
            parts.Add(panelObject);

            title = titleObject.GetComponentInChildren<TMP_Text>(true);
            if (headerIcon != null)
            {
                var images = titleObject.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    // Only child images without a text below them get the icon. The root image and
                    // label backgrounds keep theirs.
                    if (images[i].transform != titleObject.transform && images[i].GetComponentInChildren<TMP_Text>(true) == null)
                        images[i].sprite = headerIcon;      // the panel's own image, never the group's background or a label
                }
            }

            var texts = panelObject.GetComponentsInChildren<TMP_Text>(true);
            // With fewer than two label-value pairs, the clones are destroyed and the group stays
            // unbuilt, so TryBuild may run again.
            if (texts.Length < 4)
            {
                Release();
                return false;
            }
            // The template's first two label-value pairs are the cafes and countries rows.
            labels[0] = texts[0];
            values[0] = texts[1];
            labels[1] = texts[2];
            values[1] = texts[3];
            for (int i = 4; i < texts.Length; i++)
                texts[i].gameObject.SetActive(false);

            // The languages and income rows: clones of the second pair, one row step further down each.
            for (int r = 2; r < RowCount; r++)
            {
                labels[r] = UnityEngine.Object.Instantiate(texts[2], texts[2].transform.parent, false);
                values[r] = UnityEngine.Object.Instantiate(texts[3], texts[3].transform.parent, false);
                labels[r].name = "FranchiseWorldStatsLabel_" + r;
                values[r].name = "FranchiseWorldStatsValue_" + r;
                // Offsets are measured from the countries row: languages sit 55 units lower and
                // income 110.
                ShiftDown(labels[r].rectTransform, texts[2].rectTransform, (r - 1) * RowStep);
                ShiftDown(values[r].rectTransform, texts[3].rectTransform, (r - 1) * RowStep);
                labels[r].gameObject.SetActive(true);
                values[r].gameObject.SetActive(true);
            }

            var rect = (RectTransform)panelObject.transform;
            // The panel grows by the two added rows, 2 × 55 = 110 units.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.y + (RowCount - 2) * RowStep);

            // Captions and header come from Render's keys. Destroy takes effect at the end of the
            // frame.
            StripLocalization(titleObject);
            StripLocalization(panelObject);
            // Force the first Render to write every caption and value.
            ForgetText();
            return true;
        }

        public void SetVisible(bool visible)
        {
            if (!IsBuilt || visible == IsVisible) return;
            IsVisible = visible;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] != null) parts[i].SetActive(visible);
            }
        }

        public void ForgetText()
        {
            labelsShown = false;
            shownCafes = -1;
            shownCountries = -1;
            shownLanguages = -1;
            incomeShown = false;
        }

        public void Render(FranchiseWorldSim sim)
        {
            // While hidden, nothing is written. The caches keep the last shown values, so showing
            // the group again updates only what changed.
            if (!IsVisible || sim == null) return;

            if (!labelsShown)
            {
                labelsShown = true;
                Set(title, Loc.Get("franchiseworld.stats.header"));
                Set(labels[0], Loc.Get("franchiseworld.stats.cafes_label"));
                Set(labels[1], Loc.Get("franchiseworld.stats.countries_label"));
                Set(labels[2], Loc.Get("franchiseworld.stats.languages_label"));
                Set(labels[3], Loc.Get("dashboard.statistics.income_label"));
            }

            int cafes = sim.Total();
            if (cafes != shownCafes)
            {
                shownCafes = cafes;
                Set(values[0], FranchiseWorldText.Fraction(cafes, FranchiseWorldCatalog.QuotaSum));
            }

            // Countries: the markets the player owns a cafe in. Languages: one starter language
            // plus every owned language.
            int countries = 0;
            for (int m = 0; m < FranchiseWorldCatalog.Markets.Count; m++)
            {
                // A market counts once the player owns at least one cafe in it.
                if (sim.Own(m) >= 1) countries++;
            }
            if (countries != shownCountries)
            {
                shownCountries = countries;
                Set(values[1], FranchiseWorldText.Fraction(countries, FranchiseWorldCatalog.Markets.Count));
            }

            // The starter language is counted on top of the owned flags. With 2 of 5 owned, the
            // fraction is 3 over 6.
            int languages = 1;
            var owned = sim.State.Languages;
            for (int i = 0; i < owned.Length; i++)
            {
                if (owned[i]) languages++;
            }
            if (languages != shownLanguages)
            {
                shownLanguages = languages;
                Set(values[2], FranchiseWorldText.Fraction(languages, owned.Length + 1));
            }

            var income = sim.FranchiseIncome();
            // The flag, not the -1 sentinel, forces the first write, since a signed income could
            // equal -1.
            if (!incomeShown || income != shownIncome)
            {
                incomeShown = true;
                shownIncome = income;
                Set(values[3], BigDoubleFormatter.FormatSignedMoneyPerSecond(income));
            }
        }

        public void Release()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] != null) UnityEngine.Object.Destroy(parts[i]);
            }
            parts.Clear();
            // After Release the group is unbuilt and hidden, so a rebuilt group is shown by the
            // next SetVisible(true).
            IsVisible = false;
        }

        static GameObject Clone(GameObject template, Transform parent, string name)
        {
            var instance = UnityEngine.Object.Instantiate(template, parent, false);
            instance.name = name;
            // Clones start hidden at the end of the layout; SetVisible shows them.
            instance.SetActive(false);
            instance.transform.SetAsLastSibling();
            return instance;
        }

        static void ShiftDown(RectTransform target, RectTransform from, float down)
            => target.anchoredPosition = from.anchoredPosition + new Vector2(0f, -down);

        static void StripLocalization(GameObject root)
        {
            foreach (var text in root.GetComponentsInChildren<LocalizedTextView>(true))
                UnityEngine.Object.Destroy(text);
        }

        static void Set(TMP_Text text, string value)
        {
            if (text != null && text.text != value) text.text = value;
        }
    }
}
