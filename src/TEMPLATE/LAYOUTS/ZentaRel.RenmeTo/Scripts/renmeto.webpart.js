// The RenmeTo web part's script: once the page has loaded, the items that the page's web parts show
// (_renmeToHelpItemIdsForTrackingFromWebPart) are tracked by inline help like the help tab's, so that they open
// themselves in its panel on their first views. Pages without the web part (_renmeToIsWebPartLoaded) or without inline
// help are left alone.
window.addEventListener('load', function () {
    if (window._renmeToIsWebPartLoaded && window.RenmeTo && RenmeTo.InlineHelp)
        RenmeTo.InlineHelp.track(window._renmeToHelpItemIdsForTrackingFromWebPart);
});
