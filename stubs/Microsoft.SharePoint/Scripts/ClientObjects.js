// Stand-in for SharePoint 2016's client script objects that RenmeTo's scripts call (called members only); not Microsoft's
// code: script on demand (ExecuteOrDelayUntilScriptLoaded, SP.SOD.execute, SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs),
// the ribbon's page component base and page manager (CUI.Page.PageComponent, SP.Ribbon.PageManager) and the modal dialog
// (SP.UI.ModalDialog.showModalDialog, and window.frameElement.commitPopup for the page in it). The build serves this one
// file as /_layouts/15/CUI.js, SP.Ribbon.js and SP.js, where the pages' script links point; each copy tells script on
// demand that its own name has loaded. The ribbon is drawn plainly: each tab that the stand-in server ribbon lists as
// available and not trimmed (div#RenmeToStandInRibbon) becomes a row of buttons running their commands through the page
// manager, which hands a command to the page component that lists it among its global commands and can handle it; a
// flyout anchor is a button opening the menu that its populate query command gives (properties.PopulationXML).
(function () {
    var key = function (name) { return name.toLowerCase(); };
    if (!window.SP || !SP.SOD) {
        var loaded = {}, waiting = {}, components = [], dialogs = [];
        window.ExecuteOrDelayUntilScriptLoaded = function (job, name) {
            if (loaded[key(name)]) {
                job();
                return true;
            }
            (waiting[key(name)] = waiting[key(name)] || []).push(job);
            return false;
        };
        window.CUI = { Page: { PageComponent: function () { } } };
        var manager = {
            addPageComponent: function (component) { components.push(component); },
            executeRootCommand: function (id, properties) {
                return components.some(function (c) {
                    return c.getGlobalCommands().indexOf(id) >= 0 && c.canHandleCommand(id) && c.handleCommand(id, properties, 0) !== false;
                });
            }
        };
        var close = function (result, value) {
            var dialog = dialogs.pop();
            if (dialog) {
                dialog.element.parentNode.removeChild(dialog.element);
                if (dialog.options.dialogReturnValueCallback)
                    dialog.options.dialogReturnValueCallback(result, value);
            }
        };
        // A page in a dialog may ask its parent to close it by message (ManageRenmeToHelpItem.aspx does).
        window.addEventListener('message', function (e) { if (e.data === 'CloseDialog') close(0); });
        window.SP = {
            SOD: {
                notifyScriptLoadedAndExecuteWaitingJobs: function (name) {
                    var jobs = waiting[key(name)] || [];
                    loaded[key(name)] = true;
                    delete waiting[key(name)];
                    jobs.forEach(function (job) { job(); });
                },
                execute: function (file, functionName) {
                    var args = [].slice.call(arguments, 2);
                    ExecuteOrDelayUntilScriptLoaded(function () {
                        var names = functionName.split('.'), owner = window;
                        for (var i = 0; i < names.length - 1; i++) owner = owner[names[i]];
                        owner[names[i]].apply(owner, args);
                    }, file);
                }
            },
            Ribbon: { PageManager: { get_instance: function () { return manager; } } },
            UI: {
                ModalDialog: {
                    // As SharePoint does, the page is asked for in dialog form (IsDlg=1) unless the URL says otherwise.
                    showModalDialog: function (options) {
                        var url = options.url, element = document.createElement('div'), title = document.createElement('div');
                        if (!/[?&]IsDlg=/i.test(url)) url += (url.indexOf('?') < 0 ? '?' : '&') + 'IsDlg=1';
                        element.className = 'ms-dlgContent';
                        element.setAttribute('role', 'dialog');
                        element.style.cssText = 'position:fixed;top:40px;left:50%;transform:translateX(-50%);z-index:1500;background:#fff;border:1px solid #888;box-shadow:0 0 12px #888';
                        title.className = 'ms-dlgTitle';
                        title.style.cssText = 'padding:6px 10px;font:bold 14px sans-serif';
                        title.textContent = options.title || '';
                        if (options.showClose) {
                            var button = document.createElement('button');
                            button.type = 'button';
                            button.className = 'ms-dlgCloseBtn';
                            button.textContent = '\u00d7';
                            button.style.cssText = 'float:right';
                            button.onclick = function () { close(0); };
                            title.appendChild(button);
                        }
                        var frame = document.createElement('iframe');
                        frame.className = 'ms-dlgFrame';
                        frame.style.cssText = 'display:block;border:0;width:' + (options.width || 768) + 'px;height:' + (options.height || 480) + 'px';
                        frame.src = url;
                        frame.commitPopup = function (value) { close(1, value); };
                        element.appendChild(title);
                        element.appendChild(frame);
                        document.body.appendChild(element);
                        dialogs.push({ element: element, options: options });
                    }
                }
            }
        };
        SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs('sp.ui.dialog.js');
        document.addEventListener('DOMContentLoaded', function () {
            var holder = document.getElementById('RenmeToStandInRibbon');
            if (!holder) return;
            var ids = function (list) {
                return [].map.call(holder.querySelectorAll('ul.' + list + ' > li'), function (li) { return li.textContent; });
            };
            var available = ids('availabletabs'), trimmed = ids('trimmedids'), ribbon = document.createElement('div');
            ribbon.id = 'RenmeToStandInRibbonTabs';
            var draw = function (parent, control, onclick) {
                var button = parent.appendChild(document.createElement('button'));
                button.type = 'button';
                button.id = control.getAttribute('Id');
                button.title = control.getAttribute('ToolTipDescription') || '';
                button.textContent = control.getAttribute('LabelText');
                button.onclick = onclick || function () { manager.executeRootCommand(control.getAttribute('Command'), {}); };
            };
            [].forEach.call(holder.querySelectorAll('pre.dataextension[data-location="Ribbon.Tabs._children"]'), function (pre) {
                var tab = new DOMParser().parseFromString(pre.textContent, 'text/xml').documentElement, id = tab.getAttribute('Id');
                if (available.indexOf(id) < 0 || trimmed.indexOf(id) >= 0) return;
                var row = ribbon.appendChild(document.createElement('div'));
                row.id = id;
                row.title = tab.getAttribute('Description');
                row.appendChild(document.createElement('strong')).textContent = tab.getAttribute('Title') + ': ';
                [].forEach.call(tab.querySelectorAll('Button, FlyoutAnchor'), function (control) {
                    if (control.tagName === 'Button') return draw(row, control);
                    // A flyout anchor opens (or closes) its menu, whose XML the page component puts in PopulationXML when its
                    // populate query command is handled; each of the menu's buttons runs its command and closes the menu.
                    var menu = document.createElement('span');
                    menu.setAttribute('role', 'menu');
                    menu.style.cssText = 'border:1px solid #888';
                    draw(row, control, function () {
                        var properties = {};
                        if (menu.parentNode) return row.removeChild(menu);
                        if (!manager.executeRootCommand(control.getAttribute('PopulateQueryCommand'), properties)) return;
                        menu.textContent = '';
                        [].forEach.call(new DOMParser().parseFromString(properties.PopulationXML, 'text/xml').getElementsByTagName('Button'), function (item) {
                            draw(menu, item, function () { row.removeChild(menu); manager.executeRootCommand(item.getAttribute('Command'), {}); });
                        });
                        row.insertBefore(menu, this.nextSibling);
                    });
                });
            });
            holder.parentNode.insertBefore(ribbon, holder);
        });
    }
    SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs(document.currentScript.src.replace(/[?#].*$/, '').replace(/^.*\//, ''));
})();
