// The analytics dashboard (Analytics.aspx): reads the scope the page chose (its hidden inputs), the locale, the dates
// and the grouping, calls Analytics.svc's report operations and shows their series and ranking tables.
(function () {
    var root = document.getElementById('renmeto-analytics');
    var service = '../../../_vti_bin/ZentaRel.RenmeTo/Analytics.svc/';
    var emptyId = '00000000-0000-0000-0000-000000000000';
    var series = [
        { op: 'GetAllClicks', title: 'All clicks', label: function () { return 'Clicks'; } },
        { op: 'GetClicksByScope', title: 'Clicks by scope', label: function (c) { return c.ScopeKey; } },
        { op: 'GetClicksBySelector', title: 'Clicks by selector', label: function (c) { return c.SelectorKey; } },
        { op: 'GetClicksByBrowser', title: 'Clicks by browser', label: function (c) { return c.Label; } },
        { op: 'GetClicksBySource', title: 'Clicks by source', label: function (c) { return c.Source; } }
    ];
    var tables = [
        { op: 'GetClicksByItem', title: 'Clicks by help item', sort: 'clicks', ascending: false, page: 1, columns: [
            ['title', 'Title', function (c) { return c.RibbonItem ? c.RibbonItem.RibbonItemTitle : ''; }],
            ['group', 'Group', function (c) { return c.RibbonItem ? c.RibbonItem.RibbonItemGroup : ''; }],
            ['locale', 'Locale', function (c) { return c.RibbonItem ? c.RibbonItem.RibbonItemLocale : ''; }]] },
        { op: 'GetClicksByUser', title: 'Clicks by user', sort: 'clicks', ascending: false, page: 1, columns: [
            ['user', 'User', function (c) { return c.DecodedUserLogin; }]] },
        { op: 'GetClicksByContent', title: 'Clicks by page', sort: 'clicks', ascending: false, page: 1, columns: [
            ['url', 'Page', function (c) { return c.Url; }]] }
    ];
    var pageSize = 10;

    function field(name) { return root.querySelector('[name=' + name + ']'); }
    function escape(text) { var d = document.createElement('div'); d.textContent = text == null ? '' : String(text); return d.innerHTML; }
    function decode(html) { var t = document.createElement('textarea'); t.innerHTML = html == null ? '' : html; return t.value; }
    // The service encodes some texts (titles, users, browsers) and not others: shown alike.
    function text(value) { return escape(decode(value)); }
    function hidden(id) { var e = id && document.getElementById(id); return e && e.value ? e.value : emptyId; }
    function day(offset) { var d = new Date(); d.setDate(d.getDate() + offset); d.setMinutes(d.getMinutes() - d.getTimezoneOffset()); return d.toISOString().substring(0, 10); }
    // A date input's day at the user's local midnight, as the service takes it (it converts to UTC).
    function start(value) { var p = value.split('-'); return new Date(p[0], p[1] - 1, p[2]).toISOString(); }
    // WCF writes dates as \/Date(milliseconds[+offset])\/.
    function time(value) { return parseInt(/-?\d+/.exec(value)[0], 10); }

    function query() {
        var locale = document.querySelector('select.renmeto-analytics-locale');
        return 'startDate=' + encodeURIComponent(start(field('startDate').value)) + '&endDate=' + encodeURIComponent(start(field('endDate').value)) +
            '&webApplicationId=' + hidden(window.selectedWebApplicationIdHiddenInputId) + '&siteId=' + hidden(window.selectedSiteIdHiddenInputId) +
            '&locale=' + (locale ? locale.value : '0');
    }

    function get(op, parameters, show, box) {
        var request = new XMLHttpRequest();
        request.open('GET', service + op + '?' + parameters);
        request.onload = function () {
            var answer = request.responseText ? JSON.parse(request.responseText) : null;
            if (request.status === 200) show(answer, box);
            else box.innerHTML += '<p class="ms-error">' + escape(answer && answer.ErrorMessage || request.statusText) + '</p>';
        };
        request.send();
    }

    function section(title) {
        var box = document.createElement('div');
        box.innerHTML = '<h3>' + escape(title) + '</h3>';
        root.querySelector('.renmeto-analytics-reports').appendChild(box);
        return box;
    }

    // One row per series (label), one column per bucket date.
    function showSeries(report, clicks, box) {
        var dates = [], rows = {}, html = '<table class="ms-listviewtable"><tr><th></th>';
        clicks.forEach(function (c) {
            if (dates.indexOf(c.Date) < 0) dates.push(c.Date);
            var label = report.label(c);
            (rows[label] = rows[label] || {})[c.Date] = c.ClickCount;
        });
        dates.sort(function (a, b) { return time(a) - time(b); });
        dates.forEach(function (d) { html += '<th>' + escape(new Date(time(d)).toLocaleDateString()) + '</th>'; });
        Object.keys(rows).forEach(function (label) {
            html += '</tr><tr><th>' + text(label) + '</th>';
            dates.forEach(function (d) { html += '<td>' + (rows[label][d] || 0) + '</td>'; });
        });
        box.innerHTML += html + '</tr></table>';
    }

    // A ranking page: the report's columns, clicks and share; headers sort, the pager pages.
    function showTable(report, data, box) {
        var preview = root.querySelector('.renmeto-analytics-openlink') && report.op === 'GetClicksByItem';
        var html = '<h3>' + escape(report.title) + '</h3><table class="ms-listviewtable"><tr>' + (preview ? '<th></th>' : '');
        report.columns.concat([['clicks', 'Clicks'], ['', '%']]).forEach(function (c) {
            html += '<th>' + (c[0] ? '<a href="#" data-sort="' + c[0] + '">' + c[1] + '</a>' : c[1]) + '</th>';
        });
        data.Items.forEach(function (item, i) {
            html += '</tr><tr>' + (preview ? '<td><a href="#" data-open="' + i + '">Open</a></td>' : '');
            report.columns.forEach(function (c) { html += '<td>' + text(c[2](item.ClickData)) + '</td>'; });
            html += '<td>' + item.ClickData.ClickCount + '</td><td>' + item.Percentage + '</td>';
        });
        var pages = Math.max(1, Math.ceil(data.TotalItems / pageSize));
        box.innerHTML = html + '</tr></table><p>' + data.TotalClicks + ' clicks, ' + data.TotalItems + ' rows. Page ' + report.page + ' of ' + pages +
            (report.page > 1 ? ' <a href="#" data-page="-1">Previous</a>' : '') + (report.page < pages ? ' <a href="#" data-page="1">Next</a>' : '') + '</p>';
        box.onclick = function (e) {
            var a = e.target, items = data.Items;
            if (a.tagName !== 'A') return;
            e.preventDefault();
            if (a.getAttribute('data-open')) return openRibbonItem(items[a.getAttribute('data-open')].ClickData);
            if (a.getAttribute('data-page')) report.page += parseInt(a.getAttribute('data-page'), 10);
            else {
                report.ascending = report.sort === a.getAttribute('data-sort') ? !report.ascending : false;
                report.sort = a.getAttribute('data-sort');
                report.page = 1;
            }
            loadTable(report, box);
        };
    }

    // The preview: the help item's link in a new window.
    function openRibbonItem(click) {
        RenmeToOpenPageOrDocument(decode(click.RibbonItem.RibbonItemLink), decode(click.RibbonItem.RibbonItemTitle), true);
    }

    function loadTable(report, box) {
        get(report.op, query() + '&pageSize=' + pageSize + '&pageNumber=' + report.page + '&sortField=' + report.sort + '&ascending=' + report.ascending,
            function (data) { showTable(report, data, box); }, box);
    }

    function load() {
        root.querySelector('.renmeto-analytics-reports').innerHTML = '';
        var grouping = '&rangeGroupType=' + field('rangeGroupType').value;
        series.forEach(function (report) {
            get(report.op, query() + grouping, function (clicks, box) { showSeries(report, clicks, box); }, section(report.title));
        });
        tables.forEach(function (report) { report.page = 1; loadTable(report, section(report.title)); });
    }

    field('startDate').value = day(-30);
    field('endDate').value = day(0);
    field('show').onclick = load;
    load();
})();
