namespace InternetCafeIdle
{
    /// <summary>
    /// A tab page of the franchise world panel: bound once to the panel, drawn while its tab is
    /// shown.
    /// </summary>
    public interface IFranchiseWorldPage
    {
        void Bind(FranchiseWorldPanelView owner);

        /// <summary>Drops the page's text caches so the next Render rewrites every text.</summary>
        void ForgetText();

        void Render(bool full);
    }
}
