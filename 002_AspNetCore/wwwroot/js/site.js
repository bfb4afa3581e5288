// The web admin's own script: tabs, accordions, scroll position, the unban dialog and the IP list editor.
// Needs jQuery; the layout loads it first.

// Turns a container holding a <ul> of <a href="#panelId"> links and the panels into tabs. The chosen tab is
// remembered in session storage under storageKey, so a save or a reload comes back to it.
function IPBanPro_CreateTabs(selector, storageKey)
{
    var container = $(selector);
    var links = container.children("ul").addClass("tabs").find("a");
    function select(index)
    {
        links.each(function (i)
        {
            var link = $(this);
            var panel = $(link.attr("href"));
            link.parent().toggleClass("tab-selected", i === index);
            panel.toggle(i === index);
            if (i === index)
            {
                // an editor laid out while its panel was hidden measures itself again
                panel.find(".CodeMirror").each(function ()
                {
                    if (this.CodeMirror)
                    {
                        this.CodeMirror.refresh();
                    }
                });
            }
        });
        if (storageKey)
        {
            sessionStorage.setItem(storageKey, index.toString());
        }
    }
    links.each(function (i)
    {
        $(this).on("click", function (evt)
        {
            evt.preventDefault();
            select(i);
        });
    });
    var saved = parseInt((storageKey ? sessionStorage.getItem(storageKey) : null) || "0", 10);
    container.show();
    select(saved >= 0 && saved < links.length ? saved : 0);
}

// Turns each element matching selector into an accordion: every header (h3) opens and closes the element
// right after it. With collapsed true every section starts closed, else the first one starts open.
function IPBanPro_CreateAccordion(selector, collapsed)
{
    $(selector).each(function ()
    {
        $(this).children("h3").each(function (i)
        {
            var header = $(this).addClass("accordion-header");
            var content = header.next().addClass("accordion-content");
            var open = (!collapsed && i === 0);
            header.toggleClass("accordion-open", open);
            content.toggle(open);
            header.on("click", function ()
            {
                header.toggleClass("accordion-open");
                content.toggle();
            });
        });
    });
}

// Keeps the page's scroll position across a reload or a post back to the same page.
function IPBanPro_SaveScrollPosition(key)
{
    var storageKey = key + "_ScrollY";
    var saved = sessionStorage.getItem(storageKey);
    if (saved !== null)
    {
        $(function () { window.scrollTo(0, parseInt(saved, 10)); });
    }
    $(window).on("beforeunload", function ()
    {
        sessionStorage.setItem(storageKey, window.scrollY.toString());
    });
}

// Asks whether to unban ipAddress (optionally whitelisting it too) and does it through api/UnbanIPAddresses.
// elem is the element showing the address (a table row): it is greyed out once the address is unbanned.
// Returns false so that a mouse handler can stop the browser's own menu.
function IPBanPro_ShowUnbanDialog(ipAddress, elem)
{
    $(".dialog-overlay").remove();
    var overlay = $("<div class='dialog-overlay'></div>");
    var dialog = $("<div class='dialog'></div>").appendTo(overlay);
    $("<h3></h3>").text("Unban IP address " + ipAddress + "?").appendTo(dialog);
    var whitelistLabel = $("<label class='dialog-check'><input type='checkbox' class='unban-whitelist' /> Also add to the whitelist</label>")
        .appendTo(dialog);
    var status = $("<div class='dialog-status'></div>").appendTo(dialog);
    var buttons = $("<div class='dialog-buttons'></div>").appendTo(dialog);
    var unban = $("<input type='button' class='button submit-button unban-button' value='Unban' />").appendTo(buttons);
    $("<input type='button' class='button cancel-button' value='Cancel' />").appendTo(buttons).on("click", function ()
    {
        overlay.remove();
    });
    unban.on("click", function ()
    {
        var whitelist = whitelistLabel.find("input").is(":checked");
        unban.prop("disabled", true);
        status.removeClass("error-message").text("Please wait...");
        $.get("/api/UnbanIPAddresses?ipAddresses=" + encodeURIComponent(ipAddress) + "&whitelist=" + whitelist)
            .done(function ()
            {
                $(elem).addClass("unbanned");
                overlay.remove();
            })
            .fail(function (xhr)
            {
                unban.prop("disabled", false);
                status.addClass("error-message").text(IPBanPro_ErrorText(xhr));
            });
    });
    overlay.appendTo(document.body);
    return false;
}

// The message of a failed api call: the "message" of its json body, else its status text.
function IPBanPro_ErrorText(xhr)
{
    var json = xhr.responseJSON;
    if (json && (json.message || json.Message))
    {
        return json.message || json.Message;
    }
    return (xhr.status ? xhr.status + " " : "") + (xhr.statusText || "error");
}

// Adds an empty row to the IP list editor of the field named name (rendered by IPListView): an address and
// notes to type in, the time of adding, and a delete button. deleteText, ipText and notesText are the
// localized button text and placeholders.
function IPBanPro_AddIPList(name, deleteText, ipText, notesText)
{
    var body = $("#" + name + "_container tbody");
    var index = body.children("tr").length;
    while ($("#" + name + "_" + index).length !== 0)
    {
        index++;
    }
    var id = name + "_" + index;
    var row = $("<tr></tr>").attr("id", id);
    $("<td></td>").append($("<input type='text' class='fullWidth ip-list-ip' />").attr("placeholder", ipText)).appendTo(row);
    $("<td></td>").text(new Date().toISOString()).appendTo(row);
    $("<td></td>").append($("<input type='text' class='fullWidth ip-list-notes' />").attr("placeholder", notesText)).appendTo(row);
    $("<td></td>").append($("<input type='button' class='button fullWidth delete-color buttonTinyPadding' />").val(deleteText)
        .on("click", function () { row.remove(); return false; })).appendTo(row);
    body.append(row);
    row.find("input.ip-list-ip").focus();
}

// Calls callback whenever the elements under selector change: rows added or removed, text changed, or a
// value typed into one of their inputs.
function IPBanPro_ObserveDom(selector, callback)
{
    $(selector).each(function ()
    {
        new MutationObserver(function () { callback(); }).observe(this, { childList: true, subtree: true, characterData: true });
        $(this).on("input change", "input", function () { callback(); });
    });
}

// Writes the rows of the IP list editor of the field named name back into its hidden input, as
// comma separated "ip?timestamp?notes" entries (trailing empty parts left out); rows without an address are
// skipped. The separators "," and "?" can't be part of a value, so they are taken out of what was typed.
function IPBanPro_UpdateIPList(name)
{
    var entries = [];
    $("#" + name + "_container tbody tr").each(function ()
    {
        var parts = [];
        $(this).children("td").slice(0, 3).each(function ()
        {
            var cell = $(this);
            var input = cell.find("input[type=text]");
            var value = (input.length !== 0 ? input.val() : cell.text());
            parts.push(value.replace(/[,?]/g, " ").trim());
        });
        while (parts.length !== 0 && parts[parts.length - 1] === "")
        {
            parts.pop();
        }
        if (parts.length !== 0 && parts[0] !== "")
        {
            entries.push(parts.join("?"));
        }
    });
    $("#" + name).val(entries.join(","));
}
