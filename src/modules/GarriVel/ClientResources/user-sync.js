/*
 * The user synchronization page. Reads the API base URL from the root element, shows the sync
 * permissions and the synchronized users with their roles, and runs a sync, sending the page's
 * anti-forgery token.
 */
(function () {
    var root = document.getElementById("root");
    var apiBaseUrl = root.getAttribute("data-epi-api-base-url");
    var tokenInput = document.querySelector("input[name=__RequestVerificationToken]");

    function el(tag, text, className) {
        var element = document.createElement(tag);
        if (text !== undefined && text !== null) element.textContent = text;
        if (className) element.className = className;
        return element;
    }

    function request(path, options) {
        options = options || {};
        options.credentials = "same-origin";
        options.headers = Object.assign({ "X-Requested-With": "XMLHttpRequest" }, options.headers);
        return fetch(apiBaseUrl + path, options).then(function (response) {
            return response.text().then(function (text) {
                var body = null;
                try { body = text ? JSON.parse(text) : null; } catch (e) { body = text; }
                if (!response.ok) {
                    var message = body && (body.detail || body.title) || (typeof body === "string" && body) || response.statusText;
                    throw new Error(response.status + ": " + message);
                }
                return body;
            });
        });
    }

    function table(headings, rows) {
        var t = el("table"), head = el("tr");
        headings.forEach(function (h) { head.appendChild(el("th", h)); });
        t.appendChild(head);
        rows.forEach(function (row) {
            var tr = el("tr");
            row.forEach(function (cell) { tr.appendChild(el("td", cell)); });
            t.appendChild(tr);
        });
        return t;
    }

    var page = el("div", null, "user-sync");
    var actions = el("div"), result = el("div"), data = el("div");
    page.appendChild(el("h1", document.title.replace(/^.* - /, "")));
    page.appendChild(actions);
    page.appendChild(result);
    page.appendChild(data);
    root.appendChild(page);

    function showError(target, error) {
        target.replaceChildren(el("p", error.message, "error"));
    }

    function showData() {
        return request("/data").then(function (synched) {
            var rolesByUser = {};
            synched.userRoles.forEach(function (ur) { (rolesByUser[ur.userName] = rolesByUser[ur.userName] || []).push(ur.roleName); });
            data.replaceChildren(
                el("h2", "Users (" + synched.users.length + ")"),
                table(["User name", "E-mail", "Given name", "Surname", "Roles"], synched.users.map(function (u) {
                    return [u.userName, u.email, u.givenName, u.surname, (rolesByUser[u.userName] || []).join(", ")];
                })),
                el("h2", "Roles (" + synched.roles.length + ")"),
                table(["Role"], synched.roles.map(function (r) { return [r]; })));
        }).catch(function (error) { showError(data, error); });
    }

    function showResult(r) {
        var names = function (users) { return users.map(function (u) { return u.userName; }).join(", ") || "none"; };
        result.replaceChildren(el("h2", "Last synchronization"), table(["Change", "Items"], [
            ["Inserted users", names(r.insertedUsers)],
            ["Updated users", names(r.updatedUsers)],
            ["Deleted users", names(r.deletedUsers)],
            ["Inserted roles", r.insertedRoles.join(", ") || "none"],
            ["Deleted roles", r.deletedRoles.join(", ") || "none"]
        ]));
    }

    request("/permissions").then(function (permissions) {
        if (permissions.showMixedProviderWarning) {
            actions.appendChild(el("p", "The site also has its own user provider; synchronized users and roles are shown beside its own.", "note"));
        }
        if (!permissions.canSync) {
            actions.appendChild(el("p", "You need Super Admin access to synchronize users.", "note"));
            return;
        }
        var button = el("button", "Synchronize users and roles");
        button.id = "sync";
        actions.appendChild(button);
        if (permissions.isDatabaseReadOnly) {
            button.disabled = true;
            actions.appendChild(el("p", "The database is read-only, so users cannot be synchronized now.", "note"));
        }
        button.addEventListener("click", function () {
            button.disabled = true;
            result.replaceChildren(el("p", "Synchronizing..."));
            request("/sync", { method: "POST", headers: { "RequestVerificationToken": tokenInput ? tokenInput.value : "" } })
                .then(showResult, function (error) { showError(result, error); })
                .then(showData)
                .then(function () { button.disabled = false; });
        });
    }).catch(function (error) { showError(actions, error); });

    showData();
})();
