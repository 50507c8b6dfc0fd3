// RenmeTo inline help. It asks InlineHelp.svc for this page's help items and puts a help icon beside each element that an
// item's selectors find (_renmeToInlineHelpDefaultIcon, or _renmeToInlineHelpHoverIcon under the pointer). Clicking an
// icon logs the click and slides in a panel with the item, which can open the item or, in edit mode, edit it. A switch
// shows and hides the icons; it starts as _renmeToDefaultInlineHelpState says until the user sets it. The help tab's and
// web parts' items (the tracking arrays, given to RenmeTo.InlineHelp.track) open themselves in the panel, one a view, on
// the first AutoShowOnView views of a page that shows them, from AutoShowOnViewAfter on (a date moment.js reads).
// The page loads this script, its strings (RenmeTo.InlineHelpStrings) and jQuery (renmeTojQuery) on demand: it starts
// once the page has loaded.
(function () {
    var RenmeTo = window.RenmeTo = window.RenmeTo || {};
    var script = document.currentScript.src, site = script.substring(0, script.indexOf('/_layouts/'));
    var $, panel, current, queue = [], tracked = {}, started = false;

    // As the server's viewer dispatch (RibbonBuilder.SetHyperlinkButtonAttributes) opens a tab's item.
    function open(item) {
        var viewer = (item.Viewer || '').toLowerCase(), media = site + '/_layouts/15/ZentaRel.RenmeTo/MediaPage.aspx?ItemId=' +
            item.RibbonProviderItemId + '&ListId=' + item.RibbonProviderListId + '&WebId=' + item.RibbonProviderWebId + '&SiteId=' +
            item.RibbonProviderSiteId + '&Locale=' + item.Locale + '&IsDlg=' + (item.ShowInNewWindow ? '0&PopOut=true' : '1');
        if (viewer === 'image')
            RenmeToOpenImage(media, item.Title, item.ShowInNewWindow);
        else if (viewer === 'document' || viewer === 'webpage')
            RenmeToOpenPageOrDocument(item.Media, item.Title, item.ShowInNewWindow);
        else
            RenmeToCallMediaPage(media, item.Title, item.ShowInNewWindow);
    }

    function show(item) {
        current = item;
        panel.find('.renmeto-inlinehelp-title').text(item.Title);
        panel.find('.renmeto-inlinehelp-description').text(item.Description || '');
        panel.find('.renmeto-inlinehelp-edit').toggle(!!item.Editable);
        panel.addClass('renmeto-inlinehelp-open');
    }

    function showIcons(on, remember) {
        var strings = RenmeTo.InlineHelpStrings;
        $('body').toggleClass('renmeto-inlinehelp-on', on);
        $('#renmeto-inlinehelp-toggle').text(strings.Toggle + ': ' + (on ? strings.On : strings.Off)).attr('aria-pressed', on);
        if (remember)
            localStorage.setItem('renmeToInlineHelpState', on);
    }

    function autoShow() {
        var items = queue;
        queue = [];
        $.each(items, function (i, item) {
            var key = 'renmeToInlineHelpViews_' + item.UniqueId, views = parseInt(localStorage.getItem(key) || '0', 10);
            if (tracked[item.UniqueId] || panel.hasClass('renmeto-inlinehelp-open') || views >= item.AutoShowOnView ||
                (item.AutoShowOnViewAfter && moment().isBefore(moment(item.AutoShowOnViewAfter))))
                return;
            tracked[item.UniqueId] = true;
            localStorage.setItem(key, views + 1);
            show(item);
        });
    }

    function start() {
        $ = window.renmeTojQuery;
        if (started || !window._renmeToIsInlineHelpEnabled)
            return;
        started = true;
        var strings = RenmeTo.InlineHelpStrings, saved = localStorage.getItem('renmeToInlineHelpState');
        panel = $('<div id="renmeto-inlinehelp-panel" role="complementary"><button type="button" class="renmeto-inlinehelp-close"></button>' +
            '<h2 class="renmeto-inlinehelp-title"></h2><p class="renmeto-inlinehelp-description"></p>' +
            '<button type="button" class="renmeto-inlinehelp-openitem"></button> <button type="button" class="renmeto-inlinehelp-edit"></button></div>').appendTo('body');
        panel.find('.renmeto-inlinehelp-close').text(strings.Close).click(function () { panel.removeClass('renmeto-inlinehelp-open'); });
        panel.find('.renmeto-inlinehelp-openitem').text(strings.Open).click(function () { open(current); });
        panel.find('.renmeto-inlinehelp-edit').text(strings.Edit).click(function () { RenmeTo.Ribbon.PageComponent.instance.editHelpTabItem(current.EditUrl); });
        $('<button type="button" id="renmeto-inlinehelp-toggle"></button>').appendTo('body').click(function () {
            showIcons(!$('body').hasClass('renmeto-inlinehelp-on'), true);
        });
        showIcons(saved === null ? window._renmeToDefaultInlineHelpState : saved === 'true', false);
        $.getJSON(site + '/_vti_bin/ZentaRel.RenmeTo/InlineHelp.svc/GetHelpItems?source=' + encodeURIComponent(location.href), function (items) {
            $.each(items, function (i, item) {
                $.each(item.Selectors, function (j, selector) {
                    var found;
                    try {
                        found = $(selector);
                    } catch (e) {
                        return; // a selector that jQuery cannot read finds nothing
                    }
                    found.each(function () {
                        $('<img class="renmeto-inlinehelp-icon" alt="" />').attr({ src: _renmeToInlineHelpDefaultIcon, title: item.Title })
                            .hover(function () { this.src = _renmeToInlineHelpHoverIcon; }, function () { this.src = _renmeToInlineHelpDefaultIcon; })
                            .click(function () {
                                show(item);
                                RenmeToLogActivity(location.href, item.RibbonProviderWebApplicationId, item.RibbonProviderSiteId, item.RibbonProviderWebId,
                                    item.RibbonProviderListId, item.RibbonProviderItemId, item.UniqueId, item.Locale, '', selector, 'Inline Help');
                            }).insertAfter(this);
                    });
                });
            });
        });
        RenmeTo.InlineHelp.track(window._renmeToHelpItemIdsForTracking);
    }

    RenmeTo.InlineHelp = {
        track: function (items) {
            queue = queue.concat(items || []);
            if (started)
                autoShow();
        }
    };
    if (document.readyState === 'complete')
        start();
    else
        window.addEventListener('load', start);
})();
