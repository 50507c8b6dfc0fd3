// The page component of the ManageItemsTab on ManageRenmeToHelpItems.aspx. It gives the ribbon the commands that the
// page writes (getRenmeToManagementCommands, renmeToManagementCommandEnabled, handleRenmeToManagementCommand) and holds
// what those commands call. The grid's checked rows are kept in the selectedItemsTextBox field as "<id>_<locale>;#...",
// which the page's callbacks (delete, copy) take; after a callback the grid is refreshed with the refresh button.
var RenmeTo = window.RenmeTo || {};
RenmeTo.ManageItemsRibbon = RenmeTo.ManageItemsRibbon || {};

RenmeTo.ManageItemsRibbon.PageComponent = function () {
    CUI.Page.PageComponent.call(this);
};

RenmeTo.ManageItemsRibbon.PageComponent.initialize = function () {
    RenmeTo.ManageItemsRibbon.PageComponent.instance = new RenmeTo.ManageItemsRibbon.PageComponent();
    SP.Ribbon.PageManager.get_instance().addPageComponent(RenmeTo.ManageItemsRibbon.PageComponent.instance);
};

RenmeTo.ManageItemsRibbon.PageComponent.field = function (id) {
    return document.querySelector('[id$="_' + id + '"]');
};

// Each row's check box holds its "<id>_<locale>"; the field is filled from the checked ones.
window.initGrid = function () {
    var boxes = document.querySelectorAll('input.renmeto-select'), field = RenmeTo.ManageItemsRibbon.PageComponent.field('selectedItemsTextBox');
    var update = function () {
        field.value = [].filter.call(boxes, function (box) { return box.checked; }).map(function (box) { return box.value + ';#'; }).join('');
    };
    [].forEach.call(boxes, function (box) { box.onclick = update; });
    update();
};
document.addEventListener('DOMContentLoaded', window.initGrid);

(function (prototype) {

    prototype.getGlobalCommands = function () { return getRenmeToManagementCommands(); };
    prototype.canHandleCommand = function (commandId) { return renmeToManagementCommandEnabled(commandId); };
    prototype.handleCommand = function (commandId, properties, sequence) { return handleRenmeToManagementCommand(commandId, properties, sequence); };

    prototype.getSelectedItemsText = function () {
        return RenmeTo.ManageItemsRibbon.PageComponent.field('selectedItemsTextBox').value;
    };

    // The selected items' ids, each once, and the grid's locale.
    prototype.selectedIds = function () {
        return this.getSelectedItemsText().split(';#').filter(Boolean).map(function (entry) { return entry.split('_')[0]; })
            .filter(function (id, index, ids) { return ids.indexOf(id) === index; });
    };

    prototype.locale = function () {
        return RenmeTo.ManageItemsRibbon.PageComponent.field('localeDropDownList').value;
    };

    prototype.oneOrMoreItemSelected = function () { return this.selectedIds().length > 0; };
    prototype.singleItemSelected = function () { return this.selectedIds().length === 1; };

    prototype.openDialog = function (url, title) {
        SP.SOD.execute('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', {
            url: url, title: title, showClose: true,
            dialogReturnValueCallback: function (result) { if (result) RenmeTo.ManageItemsRibbon.PageComponent.field('refreshButton').click(); }
        });
    };

    prototype.exportItems = function (url, title) { this.openDialog(url + '&itemIds=' + this.selectedIds().join(','), title); };
    prototype.importItems = function (url, title) { this.openDialog(url, title); };
    prototype.renameGroups = function (url, title) { this.openDialog(url + '&locale=' + this.locale(), title); };
    prototype.copyLocales = function (url, title) { this.openDialog(url + '&locale=' + this.locale() + '&ids=' + this.selectedIds().join(','), title); };
    prototype.viewItem = function (url) { window.location.href = url + this.selectedIds()[0]; };
    prototype.editItem = function (url) { window.location.href = url + this.selectedIds()[0]; };

    // The Copy menu: copy the items, or copy their locale versions to other locales.
    prototype.getCopyMenuXml = function () {
        return '<Menu Id="Ribbon.RenmeTo.ManageItemsTab.Copy.Menu"><MenuSection Id="Ribbon.RenmeTo.ManageItemsTab.Copy.Menu.Section"><Controls Id="Ribbon.RenmeTo.ManageItemsTab.Copy.Menu.Controls">'
            + '<Button Id="Ribbon.RenmeTo.ManageItemsTab.CopyItem" Command="CopyItemButton_OnClick" LabelText="' + RenmeTo.Res.copyItemButtonLabelText + '" />'
            + '<Button Id="Ribbon.RenmeTo.ManageItemsTab.CopyLocale" Command="CopyLocaleButton_OnClick" LabelText="' + RenmeTo.Res.copyLocaleButtonLabelText + '" />'
            + '</Controls></MenuSection></Menu>';
    };

    prototype.showWorkingDialog = function () { document.body.style.cursor = 'wait'; };

    // A callback answers "<True|False>|<label>|<message>" (empty when nothing was selected).
    prototype.callbackComplete = function (result) {
        var parts = result.split('|');
        document.body.style.cursor = '';
        if (parts[0])
            this.addStatusMessage(parts[1], parts[2], parts[0] === 'True' ? 'green' : 'red');
        RenmeTo.ManageItemsRibbon.PageComponent.field('refreshButton').click();
    };

    prototype.deleteAllCallbackComplete = function (result) { RenmeTo.ManageItemsRibbon.PageComponent.instance.callbackComplete(result); };
    prototype.deleteLocaleCallbackComplete = prototype.deleteAllCallbackComplete;
    prototype.copyItemCallbackComplete = prototype.deleteAllCallbackComplete;

    prototype.addStatusMessage = function (label, message, color) {
        var status = document.getElementById('renmeto-status') || document.forms[0].insertBefore(document.createElement('div'), document.forms[0].firstChild);
        status.id = 'renmeto-status';
        status.style.color = color;
        status.textContent = label + ': ' + message;
    };
})(RenmeTo.ManageItemsRibbon.PageComponent.prototype = Object.create(CUI.Page.PageComponent.prototype));

SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs('RenmeTo.ManageItemsRibbon.PageComponent.js');
