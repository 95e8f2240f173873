// STAND-IN for the graph renderer. A plain 2D SVG drawing of the payload Services/GraphInterop.cs sends:
// nodes placed simply and deterministically from the payload's layout, rings and clusters (no physics, no 3D),
// straight edges, labels, overlay marks and heat as colour, pan and zoom. The same module registers the
// keyboard shortcuts and draws the share picture for Services/ShareInterop.cs (html-to-image).

const SVG = "http://www.w3.org/2000/svg";
const PICTURE_SCALE = 2;
const OVERLAY = { cycles: ["#fb5a74", "#7c2c3a"], rules: ["#fbbf24", "#7a5c14"], dead: ["#e6e9f2", "#7d8496"] };
const HEAT = [[49, 70, 140], [56, 189, 248], [163, 230, 53], [250, 204, 21], [249, 115, 22], [239, 68, 68]];
const EASE = "transform .35s cubic-bezier(.22,1,.36,1)";

let view = null;      // the mounted picture: host, svg, scene, payload, positions, camera, listeners
let shortcuts = null; // the window keydown listener registered for Workspace

const el = (name, attrs = {}, parent = null) => {
  const node = document.createElementNS(SVG, name);
  for (const [k, v] of Object.entries(attrs)) node.setAttribute(k, v);
  if (parent) parent.appendChild(node);
  return node;
};

// ---- Placement -------------------------------------------------------------------------------------------

/** Node radii from the weights: 5 to 14 units, by the square root of the share of the largest. */
function radii(p) {
  const max = p.weights.reduce((m, w) => Math.max(m, w), 1);
  return p.ids.map((_, i) => 5 + 9 * Math.sqrt(Math.max(0, p.weights[i] ?? 0) / max));
}

/** Indices grouped by a key, groups in ascending key order, members by cluster then index. */
function groupBy(p, key) {
  const groups = new Map();
  p.ids.forEach((_, i) => {
    const k = key(i);
    if (!groups.has(k)) groups.set(k, []);
    groups.get(k).push(i);
  });
  const byCluster = (a, b) => (p.clusters[a] ?? 0) - (p.clusters[b] ?? 0) || a - b;
  return [...groups.entries()].sort((a, b) => a[0] - b[0]).map(([, list]) => list.sort(byCluster));
}

/** Concentric rings: ring 0 in the middle, each ring wide enough for its nodes. */
function placeRings(p, x, y) {
  let radius = 0;
  groupBy(p, i => p.rings[i]).forEach((ring, n) => {
    radius = n === 0 && ring.length === 1 ? 0 : Math.max(radius + 110, ring.length * 40 / (2 * Math.PI));
    ring.forEach((i, j) => {
      const angle = -Math.PI / 2 + 2 * Math.PI * j / ring.length;
      x[i] = radius * Math.cos(angle);
      y[i] = radius * Math.sin(angle);
    });
  });
}

/** Columns left to right by ring (or by cluster when there are no rings), stacked and centred. */
function placeColumns(p, x, y) {
  const column = p.rings.length === p.ids.length ? i => p.rings[i] : i => p.clusters[i] ?? 0;
  groupBy(p, column).forEach((list, c) => list.forEach((i, j) => {
    x[i] = c * 240;
    y[i] = (j - (list.length - 1) / 2) * 46;
  }));
}

/** Each cluster a sunflower disc, heaviest nodes in the middle; the discs packed in rows, largest first. */
function placeClusters(p, x, y, r) {
  const golden = Math.PI * (3 - Math.sqrt(5));
  const discs = groupBy(p, i => p.clusters[i] ?? 0).map(list => {
    list.sort((a, b) => r[b] - r[a] || a - b);
    const step = 34;
    list.forEach((i, j) => {
      const d = step * Math.sqrt(j + 0.5) * (j === 0 ? 0 : 1);
      x[i] = d * Math.cos(j * golden);
      y[i] = d * Math.sin(j * golden);
    });
    return { list, size: 2 * (step * Math.sqrt(list.length) + 30) };
  }).sort((a, b) => b.size - a.size || a.list[0] - b.list[0]);
  const rowWidth = Math.max(discs[0]?.size ?? 0, 1.3 * Math.sqrt(discs.reduce((s, d) => s + d.size * d.size, 0)));
  let left = 0, top = 0, rowHeight = 0;
  for (const disc of discs) {
    if (left > 0 && left + disc.size > rowWidth) { left = 0; top += rowHeight; rowHeight = 0; }
    for (const i of disc.list) { x[i] += left + disc.size / 2; y[i] += top + disc.size / 2; }
    left += disc.size;
    rowHeight = Math.max(rowHeight, disc.size);
  }
}

function place(p) {
  const n = p.ids.length, x = new Array(n).fill(0), y = new Array(n).fill(0), r = radii(p);
  if (p.layout === "rings" && p.rings.length === n) placeRings(p, x, y);
  else if (p.layout === "flow") placeColumns(p, x, y);
  else placeClusters(p, x, y, r);
  return { x, y, r };
}

// ---- Colour ------------------------------------------------------------------------------------------------

function heatColour(t) {
  const s = Math.min(1, Math.max(0, t || 0)) * (HEAT.length - 1), k = Math.min(HEAT.length - 2, Math.floor(s));
  const mix = HEAT[k].map((c, j) => Math.round(c + (HEAT[k + 1][j] - c) * (s - k)));
  return `rgb(${mix.join(",")})`;
}

function nodeStyle(p, i) {
  const colours = OVERLAY[p.overlay];
  if (p.overlay === "hotspots") return { fill: heatColour(p.heat[i]), opacity: 1 };
  if (!colours) return { fill: p.clusterColors[p.clusters[i]] ?? "#9a9aaa", opacity: 1 };
  const mark = p.marks[i] ?? 0;
  return mark ? { fill: colours[2 - mark], opacity: 1 } : { fill: p.clusterColors[p.clusters[i]] ?? "#9a9aaa", opacity: 0.25 };
}

function edgeStyle(p, k) {
  const colours = OVERLAY[p.overlay], mark = p.edgeMarks[k] ?? 0;
  if (colours && mark) return { stroke: colours[2 - mark], width: 1.6, dash: "", opacity: 0.95 };
  if (p.edgeInferred[k]) return { stroke: "#4a4a5c", width: 1, dash: "4 4", opacity: 0.8 };
  const width = 0.8 + Math.min(2, Math.log2((p.edgeWeights[k] ?? 1) + 1) * 0.4);
  return { stroke: "#7f7f96", width, dash: "", opacity: colours ? 0.15 : 0.45 };
}

// ---- Drawing -----------------------------------------------------------------------------------------------

function draw(host, p) {
  const svg = el("svg", { width: "100%", height: "100%", style: "display:block;cursor:grab;user-select:none" });
  const defs = el("defs", {}, svg);
  const arrow = el("marker", { id: "cc-arrow", viewBox: "0 0 10 10", refX: 9, refY: 5, markerWidth: 6, markerHeight: 6, orient: "auto-start-reverse" }, defs);
  el("path", { d: "M0,1 L9,5 L0,9 z", fill: "#8f8fa3" }, arrow);
  const scene = el("g", { style: "transform-origin:0 0" }, svg);
  const edgeLayer = el("g", {}, scene), nodeLayer = el("g", {}, scene), labelLayer = el("g", {}, scene);
  const pos = place(p), n = p.ids.length;

  const edges = [];
  for (let k = 0; 2 * k + 1 < p.edges.length; k++) {
    const a = p.edges[2 * k], b = p.edges[2 * k + 1], s = edgeStyle(p, k);
    const dx = pos.x[b] - pos.x[a], dy = pos.y[b] - pos.y[a], len = Math.hypot(dx, dy) || 1;
    const line = el("line", {
      x1: pos.x[a] + dx / len * pos.r[a], y1: pos.y[a] + dy / len * pos.r[a],
      x2: pos.x[b] - dx / len * (pos.r[b] + 2), y2: pos.y[b] - dy / len * (pos.r[b] + 2),
      stroke: s.stroke, "stroke-width": s.width, "stroke-opacity": s.opacity, "stroke-dasharray": s.dash,
      "marker-end": a === b ? "" : "url(#cc-arrow)",
    }, edgeLayer);
    edges.push({ a, b, line, style: s });
  }

  const nodes = [];
  for (let i = 0; i < n; i++) {
    const s = nodeStyle(p, i);
    const circle = el("circle", { cx: pos.x[i], cy: pos.y[i], r: pos.r[i], fill: s.fill, "fill-opacity": s.opacity, stroke: "#07070a", "stroke-width": 1.5, "data-index": i, style: "cursor:pointer" }, nodeLayer);
    el("title", {}, circle).textContent = p.labels[i] + (p.clusterNames[p.clusters[i]] ? " · " + p.clusterNames[p.clusters[i]] : "");
    const label = el("text", { x: pos.x[i], y: pos.y[i] + pos.r[i] + 12, "text-anchor": "middle", "font-size": 11, fill: "#c9c9d6", "fill-opacity": s.opacity < 1 ? 0.45 : 0.9, "font-family": "ui-sans-serif, system-ui, sans-serif", "pointer-events": "none" }, labelLayer);
    label.textContent = p.labels[i];
    label.style.display = n <= 200 || pos.r[i] >= 10 ? "" : "none";
    nodes.push({ circle, label });
  }
  host.appendChild(svg);
  return { svg, scene, pos, nodes, edges };
}

function bounds(pos) {
  let minX = Infinity, minY = Infinity, maxX = -Infinity, maxY = -Infinity;
  pos.x.forEach((x, i) => {
    minX = Math.min(minX, x - pos.r[i] - 40); maxX = Math.max(maxX, x + pos.r[i] + 40);
    minY = Math.min(minY, pos.y[i] - pos.r[i]); maxY = Math.max(maxY, pos.y[i] + pos.r[i] + 16);
  });
  return { minX, minY, maxX, maxY };
}

function applyCamera(animate = false) {
  const { scene, cam } = view;
  scene.style.transition = animate ? EASE : "none";
  scene.style.transform = `translate(${cam.x}px, ${cam.y}px) scale(${cam.k})`;
}

function highlight(index) {
  view.selected = index;
  view.nodes.forEach(({ circle, label }, i) => {
    const on = i === index;
    circle.setAttribute("stroke", on ? "#f4f4f6" : "#07070a");
    circle.setAttribute("stroke-width", on ? 3 : 1.5);
    label.setAttribute("font-weight", on ? 600 : 400);
    if (on) label.style.display = "";
  });
  for (const { a, b, line, style } of view.edges) {
    const near = index !== null && (a === index || b === index);
    line.setAttribute("stroke", near ? "#a78bfa" : style.stroke);
    line.setAttribute("stroke-opacity", near ? 1 : style.opacity);
  }
}

// ---- Pointer input -----------------------------------------------------------------------------------------

function listen(svg) {
  let drag = null;
  const indexOf = target => target instanceof SVGCircleElement ? Number(target.dataset.index) : null;
  const on = (type, handler, options) => { svg.addEventListener(type, handler, options); view.off.push(() => svg.removeEventListener(type, handler)); };
  on("pointerdown", e => { drag = { x: e.clientX, y: e.clientY, cx: view.cam.x, cy: view.cam.y, moved: false }; });
  on("pointermove", e => {
    if (!drag || !(e.buttons & 1)) return;
    const dx = e.clientX - drag.x, dy = e.clientY - drag.y;
    if (!drag.moved && Math.hypot(dx, dy) < 4) return;
    if (!drag.moved) svg.setPointerCapture(e.pointerId);
    drag.moved = true;
    svg.style.cursor = "grabbing";
    view.cam.x = drag.cx + dx;
    view.cam.y = drag.cy + dy;
    applyCamera();
  });
  on("pointerup", () => { svg.style.cursor = "grab"; });
  on("click", e => {
    if (drag?.moved) return;
    const i = indexOf(e.target);
    highlight(i);
    if (i === null) view.dotnet.invokeMethodAsync("OnSelectionCleared");
    else view.dotnet.invokeMethodAsync("OnNodeSelected", i);
  });
  on("dblclick", e => {
    const i = indexOf(e.target);
    if (i !== null) view.dotnet.invokeMethodAsync("OnNodeActivated", i);
  });
  on("wheel", e => {
    e.preventDefault();
    const box = svg.getBoundingClientRect();
    zoomAt(Math.exp(-e.deltaY * 0.0015), e.clientX - box.left, e.clientY - box.top, false);
  }, { passive: false });
}

function zoomAt(factor, sx, sy, animate) {
  const cam = view.cam, k = Math.min(6, Math.max(0.05, cam.k * factor));
  cam.x = sx - (sx - cam.x) * k / cam.k;
  cam.y = sy - (sy - cam.y) * k / cam.k;
  cam.k = k;
  applyCamera(animate);
}

// ---- Exports for GraphInterop ------------------------------------------------------------------------------

/** Draws the payload into the container, replacing any earlier picture; the camera stays when the nodes do. */
export function mount(container, payload, dotnet, mode) {
  const same = view?.host === container && view.payload.ids.join("\n") === payload.ids.join("\n");
  const cam = same ? view.cam : null, selected = same ? view.selected : null;
  dispose();
  view = { host: container, payload, dotnet, cam: cam ?? { x: 0, y: 0, k: 1 }, selected: null, off: [] };
  Object.assign(view, draw(container, payload));
  listen(view.svg);
  if (cam) applyCamera(); else fit(false);
  if (selected !== null) highlight(selected);
  return mode === "3d"
    ? { mode: "2d", error: "3D drawing is not available here: this build draws the map with a plain 2D stand-in." }
    : { mode: "2d", error: null };
}

export function select(index) {
  if (view) highlight(index ?? null);
}

export function focus(index) {
  if (!view || index == null || index >= view.payload.ids.length) return;
  highlight(index);
  const { cam, pos, host } = view;
  cam.k = Math.max(cam.k, 1.2);
  cam.x = host.clientWidth / 2 - pos.x[index] * cam.k;
  cam.y = host.clientHeight / 2 - pos.y[index] * cam.k;
  applyCamera(true);
}

export function fit(animate = true) {
  if (!view || view.payload.ids.length === 0) return;
  // The workspace's header (places, map tabs, breadcrumb) lies over the top of the canvas: fit below it.
  const header = document.querySelector("header.fixed")?.getBoundingClientRect().bottom ?? 0;
  const top = Math.max(0, header - view.host.getBoundingClientRect().top);
  const b = bounds(view.pos), w = view.host.clientWidth || 800, h = (view.host.clientHeight || 600) - top, pad = 80;
  const k = Math.min(2, (w - 2 * pad) / Math.max(1, b.maxX - b.minX), (h - 2 * pad) / Math.max(1, b.maxY - b.minY));
  view.cam = { k: Math.max(0.05, k), x: w / 2 - (b.minX + b.maxX) / 2 * k, y: top + h / 2 - (b.minY + b.maxY) / 2 * k };
  applyCamera(animate);
}

export function zoomBy(factor) {
  if (view) zoomAt(factor, view.host.clientWidth / 2, view.host.clientHeight / 2, true);
}

export function resized() {
  fit();
}

export function dispose() {
  if (!view) return;
  view.off.forEach(off => off());
  view.svg?.remove();
  view = null;
}

// ---- Shortcuts ---------------------------------------------------------------------------------------------

const typing = t => t instanceof HTMLElement && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName));

/** Reports the keys Workspace.OnShortcut handles: palette, place1-4, back, copy, escape. */
export function registerShortcuts(dotnet) {
  unregisterShortcuts();
  const onKey = e => {
    const key = (e.key ?? "").toLowerCase(), command = e.ctrlKey || e.metaKey;
    let id = null;
    if (e.key === "Escape") id = "escape";
    else if (command && e.shiftKey && key === "c") id = "copy";
    else if (command && !e.shiftKey && key === "k") id = "palette";
    else if (e.altKey && e.key === "ArrowLeft") id = "back";
    else if (!command && !e.altKey && !typing(e.target)) {
      if (e.key === "/") id = "palette";
      else if (/^[1-4]$/.test(e.key)) id = "place" + e.key;
    }
    if (id === null) return;
    e.preventDefault();
    dotnet.invokeMethodAsync("OnShortcut", id);
  };
  window.addEventListener("keydown", onKey);
  shortcuts = onKey;
}

export function unregisterShortcuts() {
  if (shortcuts) window.removeEventListener("keydown", shortcuts);
  shortcuts = null;
}

// ---- Exports for ShareInterop: the share picture -----------------------------------------------------------

const htmlToImage = () => import("../vendor/html-to-image/index.js");

/** The sheet's own layout size (a CSS transform does not change it). */
const sheetSize = sheet => ({ width: Math.ceil(sheet.scrollWidth), height: Math.ceil(sheet.scrollHeight) });

export function pictureSize(sheet) {
  const { width, height } = sheetSize(sheet);
  return { width: Math.ceil(width * PICTURE_SCALE), height: Math.ceil(height * PICTURE_SCALE) };
}

async function drawPng(sheet) {
  const { toCanvas } = await htmlToImage();
  const { width, height } = sheetSize(sheet);
  const canvas = await toCanvas(sheet, {
    width, height, pixelRatio: PICTURE_SCALE,
    backgroundColor: getComputedStyle(sheet).backgroundColor,
  });
  return new Promise((resolve, reject) =>
    canvas.toBlob(b => b ? resolve(b) : reject(new Error("The picture could not be drawn.")), "image/png"));
}

export async function renderPicture(sheet) {
  const blob = await drawPng(sheet);
  return { png: new Uint8Array(await blob.arrayBuffer()) };
}

export async function copyPicture(sheet) {
  if (!navigator.clipboard?.write || typeof ClipboardItem === "undefined") {
    return { copied: false, error: "This browser does not allow pictures on the clipboard here. Save it instead." };
  }
  try {
    const png = drawPng(sheet);
    await navigator.clipboard.write([new ClipboardItem({ "image/png": png })]);
    return { copied: true, error: null };
  } catch (e) {
    return { copied: false, error: "The picture could not be copied: " + (e?.message ?? e) };
  }
}

/** The scale that fits the picture's drawn (transformed) box into the frame, at most max. */
export function fitScale(picture, frame, max) {
  const p = picture.getBoundingClientRect(), f = frame.getBoundingClientRect();
  if (!p.width || !p.height) return 1;
  return Math.min(f.width / p.width, f.height / p.height, max);
}
