// The Store's page: the shelf from store.get and store.changed, and its buttons.
const web = window.chrome.webview;
const waiting = new Map();
let next = 0;

function send(message) { web.postMessage(message); }

// A call to the Store's back end (or to Bridge); the promise gets {result} or {error}.
function call(method, params) {
  const id = ++next;
  send({ jsonrpc: "2.0", id, method, params });
  return new Promise(resolve => waiting.set(id, resolve));
}

function say(text) { document.getElementById("said").textContent = text || ""; }

// A call whose answer is shown: the channel's error, or a result that says ok false.
async function act(method, params) {
  say("");
  const answer = await call(method, params);
  if (answer.error) say(answer.error.message);
  else if (answer.result && answer.result.ok === false) say(answer.result.error);
  else if (answer.result && answer.result.packages) show(answer.result);
}

function button(text, method, id) {
  const b = document.createElement("button");
  b.textContent = text;
  b.onclick = () => act(method, { id });
  return b;
}

function show(state) {
  const about = [];
  if (state.bundled) about.push("The shelf this copy brings with it.");
  if (state.checked) about.push("Checked " + new Date(state.checked).toLocaleString() + ".");
  if (state.error) about.push("The last check failed: " + state.error);
  document.getElementById("about").textContent = about.join(" ");
  const shelf = document.getElementById("shelf");
  shelf.textContent = "";
  for (const p of state.packages) {
    const li = document.createElement("li");
    const name = document.createElement("b");
    name.textContent = p.name;
    li.append(name, " ", p.summary || "", " ");
    const status = [];
    if (p.installed) status.push("installed " + p.installed);
    if (p.update) status.push("update " + p.update);
    if (p.busy) status.push(p.busy + (p.percent != null ? " " + p.percent + "%" : ""));
    if (p.needsBridge) status.push("needs Bridge " + p.needsBridge);
    const s = document.createElement("i");
    s.textContent = status.join(", ");
    li.append(s, " ");
    if (!p.busy && !p.installed && !p.needsBridge && p.listed) li.append(button("Install", "store.install", p.id));
    if (!p.busy && p.update) li.append(button("Update", "store.update", p.id));
    if (p.canOpen) li.append(button("Open", "store.open", p.id));
    shelf.append(li);
  }
}

web.addEventListener("message", e => {
  const m = typeof e.data === "string" ? JSON.parse(e.data) : e.data;
  if (m.id != null && waiting.has(m.id)) {
    waiting.get(m.id)(m);
    waiting.delete(m.id);
  } else if (m.method === "store.changed") {
    show(m.params);
  }
});

document.getElementById("refresh").onclick = () => act("store.refresh");
document.getElementById("updateAll").onclick = () => act("store.updateAll");

call("app.ready");
act("store.get");
