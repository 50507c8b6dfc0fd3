// The Help tab's page component. It gives the ribbon the commands that the server writes with the tab
// (getRenmeToGlobalCommands, renmeToCommandEnabled, handleRenmeToCommand) and with a web part's tab that replaces it
// (getRenmeToWebPartGlobalCommands, renmeToWebPartCommandEnabled, handleRenmeToWebPartCommand). It also holds what
// those commands and the web part's buttons call: edit mode on and off (the renmeToEditModeEnabled cookie that the
// server reads) and adding or editing a help item in a dialog, after which the page is loaded again.
var RenmeTo = window.RenmeTo || {};
RenmeTo.Ribbon = RenmeTo.Ribbon || {};

RenmeTo.Ribbon.PageComponent = function () {
    CUI.Page.PageComponent.call(this);
};

RenmeTo.Ribbon.PageComponent.commandFunctions = [
    ['getRenmeToGlobalCommands', 'renmeToCommandEnabled', 'handleRenmeToCommand'],
    ['getRenmeToWebPartGlobalCommands', 'renmeToWebPartCommandEnabled', 'handleRenmeToWebPartCommand']
];

// The page head control and a web part that replaces the tab may both ask for it: one instance serves both.
RenmeTo.Ribbon.PageComponent.initialize = function () {
    if (!RenmeTo.Ribbon.PageComponent.instance) {
        RenmeTo.Ribbon.PageComponent.instance = new RenmeTo.Ribbon.PageComponent();
        SP.Ribbon.PageManager.get_instance().addPageComponent(RenmeTo.Ribbon.PageComponent.instance);
    }
};

RenmeTo.Ribbon.PageComponent.prototype = Object.create(CUI.Page.PageComponent.prototype);

// Each call goes to those of the two sets of functions that the page holds.
RenmeTo.Ribbon.PageComponent.prototype.callEach = function (index, args) {
    return RenmeTo.Ribbon.PageComponent.commandFunctions.filter(function (names) {
        return typeof window[names[0]] === 'function';
    }).map(function (names) {
        return window[names[index]].apply(window, args);
    });
};

RenmeTo.Ribbon.PageComponent.prototype.getGlobalCommands = function () {
    return [].concat.apply([], this.callEach(0, []));
};

RenmeTo.Ribbon.PageComponent.prototype.canHandleCommand = function (commandId) {
    return this.callEach(1, [commandId]).indexOf(true) >= 0;
};

RenmeTo.Ribbon.PageComponent.prototype.handleCommand = function (commandId, properties, sequence) {
    return this.callEach(2, [commandId, properties, sequence]).indexOf(true) >= 0;
};

RenmeTo.Ribbon.PageComponent.prototype.toggleHelpTabEditMode = function () {
    var on = /(^|;\s*)renmeToEditModeEnabled=true(;|$)/.test(document.cookie);
    document.cookie = 'renmeToEditModeEnabled=' + (on ? 'false' : 'true') + '; path=/';
    window.location.reload();
};

RenmeTo.Ribbon.PageComponent.prototype.openItemPage = function (url) {
    SP.SOD.execute('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', {
        url: url, showClose: true, width: 900, height: 600,
        dialogReturnValueCallback: function () { window.location.reload(); }
    });
};

RenmeTo.Ribbon.PageComponent.prototype.addHelpTabItem = function (url) {
    this.openItemPage(url);
};

RenmeTo.Ribbon.PageComponent.prototype.editHelpTabItem = function (url) {
    this.openItemPage(url);
};

SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs('RenmeTo.Ribbon.PageComponent.js');
