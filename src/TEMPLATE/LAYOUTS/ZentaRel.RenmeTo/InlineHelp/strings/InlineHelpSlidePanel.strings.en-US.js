// The inline help's texts in English (InlineHelpSlidePanel.strings.<culture>.js is chosen by the page's UI culture).
var RenmeTo = window.RenmeTo || {};
RenmeTo.InlineHelpStrings = { Toggle: 'Inline help', On: 'on', Off: 'off', Open: 'Open', Edit: 'Edit', Close: 'Close' };
