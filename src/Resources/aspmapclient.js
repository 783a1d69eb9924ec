/* AspMap client script: the map tools, tool buttons, info window, animation layer and the Bing
   Maps background layer.
   The map's hidden fields are named <mapId>_<name> (tool, otool, x, y, arg, targ, tbutt, api,
   curs, curspan, tlw, tlc, enpan, emw, animarg); points are pixels of the map image. */

var AspMapTool = { ZoomIn: 1, ZoomOut: 2, ZoomExtent: 3, Pan: 4, InfoTool: 5, InfoWindowTool: 6,
    PointTool: 7, LineTool: 8, PolylineTool: 9, RectangleTool: 10, CircleTool: 11, PolygonTool: 12 };

var __aspmaps = {};

function __aspmapGet(mapId, name) {
    var f = document.getElementById(mapId + '_' + name);
    return f ? f.value : '';
}

function __aspmapSet(mapId, name, value) {
    var f = document.getElementById(mapId + '_' + name);
    if (f) f.value = value;
}

function __aspmapFlag(mapId, name) {
    return __aspmapGet(mapId, name) !== '0';
}

// Sets the posted fields and posts the page back (__submitMapToolCmd is written by the server).
// The server reads a post only with a tool, so an API call without one posts ZoomIn.
function __aspmapSubmit(mapId, xs, ys, arg, otool, api) {
    var m = __aspmaps[mapId], t = parseInt(__aspmapGet(mapId, 'tool'), 10);
    if (m) {
        if (m.posting) return;
        m.posting = true;
    }
    if (api && !(t >= AspMapTool.ZoomIn && t <= AspMapTool.PolygonTool)) __aspmapSet(mapId, 'tool', AspMapTool.ZoomIn);
    __aspmapSet(mapId, 'x', xs.join(';'));
    __aspmapSet(mapId, 'y', ys.join(';'));
    __aspmapSet(mapId, 'arg', arg || 0);
    __aspmapSet(mapId, 'otool', otool || '');
    __aspmapSet(mapId, 'api', api ? '1' : '0');
    __submitMapToolCmd();
}

// Called once per map by the server's start-up script.
function __aspmapInit(mapId, callback, interval, animArg) {
    var div = document.getElementById(mapId);
    if (!div) return;
    var m = { id: mapId, div: div, pts: [], drag: null, callback: callback, interval: interval };
    __aspmaps[mapId] = m;
    div.style.cursor = __aspmapGet(mapId, 'curs') || 'default';
    div.addEventListener('mousedown', function (e) { __aspmapDown(m, e); });
    div.addEventListener('dblclick', function (e) { __aspmapFinish(m); });
    div.addEventListener('wheel', function (e) { __aspmapWheel(m, e); });
    div.addEventListener('dragstart', function (e) { e.preventDefault(); });
    document.addEventListener('mousemove', function (e) { __aspmapMove(m, e); });
    document.addEventListener('mouseup', function (e) { __aspmapUp(m, e); });
    document.addEventListener('keydown', function (e) { if (e.keyCode == 27) __aspmapCancel(m); });
    __aspmapSet(mapId, 'animarg', animArg || '');
    if (callback) setTimeout(function () { __aspmapAnimate(m); }, interval);
    var bl = document.getElementById(mapId + 'blservice');
    if (bl && bl.value == 'bm') window.addEventListener('load', function () { __aspmapBing(m); });
}

// A BingMapsLayer (blservice "bm"): a Bing Maps V8 control in a div under the map image, made
// once the page (and the control's script) has loaded, set to the map's view on every new image.
function __aspmapBing(m) {
    var M = window.Microsoft && Microsoft.Maps, img = document.getElementById(m.id + '_Image');
    if (!M || !img) return;
    var f = function (name) { return document.getElementById(m.id + name).value; };
    var box = document.createElement('div');
    box.id = m.id + '_bm';
    box.style.cssText = 'position:absolute;left:0px;top:0px;z-index:50;width:' + img.width +
        'px;height:' + img.height + 'px';
    m.div.insertBefore(box, m.div.firstChild);
    // No input of its own: the map image above it takes the mouse, the map posts the views.
    var bm = new M.Map(box, { credentials: f('blkey'), showDashboard: false,
        disablePanning: true, disableZooming: true });
    var view = function () {
        box.style.display = f('blvisible') === '0' ? 'none' : '';
        // bltype Road 0, Aerial 1 (no labels), Auto 2 (V8 has no auto type: road), Hybrid 3
        var t = parseInt(f('bltype'), 10);
        bm.setView({ center: new M.Location(parseFloat(f('_yd')), parseFloat(f('_xd'))),
            // web mercator meters per pixel at zoom z: 156543.03392804097 / 2^z
            zoom: Math.round(Math.log(156543.03392804097 / parseFloat(f('_upp'))) / Math.LN2),
            mapTypeId: t == 1 || t == 3 ? M.MapTypeId.aerial : M.MapTypeId.road,
            labelOverlay: t == 1 ? M.LabelOverlay.hidden : M.LabelOverlay.visible });
    };
    view();
    img.addEventListener('load', view);
}

function __aspmapZoomAnimation(mapId) {
    if (__aspmaps[mapId]) __aspmaps[mapId].zoomAnim = true;
}

function __aspmapTool(m) {
    return parseInt(__aspmapGet(m.id, 'tool'), 10) || 0;
}

// The mouse position in pixels of the map.
function __aspmapXY(m, e) {
    var r = m.div.getBoundingClientRect();
    return { x: Math.round(e.clientX - r.left - m.div.clientLeft),
             y: Math.round(e.clientY - r.top - m.div.clientTop) };
}

// True for markers, hotspots, events and the info window: they take their own clicks.
function __aspmapOnItem(m, el) {
    for (; el && el != m.div; el = el.parentNode)
        if (/\baspmapitem\b/.test(el.className || '')) return true;
    return false;
}

function __aspmapDown(m, e) {
    if (e.button !== 0 || m.posting || __aspmapOnItem(m, e.target)) return;
    var t = __aspmapTool(m), T = AspMapTool;
    var drawsByDrag = t == T.ZoomIn || t == T.LineTool || t == T.RectangleTool || t == T.CircleTool;
    var p = __aspmapXY(m, e);
    m.drag = { start: p, tool: t,
        pan: t == T.Pan || (!drawsByDrag && m.pts.length === 0 && __aspmapFlag(m.id, 'enpan')) };
    e.preventDefault();
}

function __aspmapMove(m, e) {
    var d = m.drag, T = AspMapTool, p = __aspmapXY(m, e);
    if (!d) {
        if (m.pts.length) __aspmapDraw(m, m.pts.concat([p]), __aspmapTool(m) == T.PolygonTool);
        return;
    }
    var s = d.start;
    if (d.pan) {
        if (!d.panning && Math.abs(p.x - s.x) + Math.abs(p.y - s.y) > 3) {
            d.panning = true;
            m.div.style.cursor = __aspmapGet(m.id, 'curspan') || 'move';
        }
        if (d.panning) __aspmapShift(m, 'translate(' + (p.x - s.x) + 'px,' + (p.y - s.y) + 'px)');
    } else if (d.tool == T.ZoomIn || d.tool == T.RectangleTool) {
        __aspmapDraw(m, [s, { x: p.x, y: s.y }, p, { x: s.x, y: p.y }], true);
    } else if (d.tool == T.LineTool) {
        __aspmapDraw(m, [s, p], false);
    } else if (d.tool == T.CircleTool) {
        __aspmapDraw(m, [s], false, __aspmapDist(s, p));
    }
}

function __aspmapUp(m, e) {
    var d = m.drag, T = AspMapTool;
    if (!d) return;
    m.drag = null;
    var s = d.start, p = __aspmapXY(m, e), far = __aspmapDist(s, p) > 3;
    var box = [[Math.min(s.x, p.x), Math.max(s.x, p.x)], [Math.min(s.y, p.y), Math.max(s.y, p.y)]];
    if (d.panning) {
        // The server moves the centre by start - end.
        __aspmapSubmit(m.id, [s.x, p.x], [s.y, p.y], 0, d.tool == T.Pan ? 0 : T.Pan);
        return;
    }
    switch (d.tool) {
        case T.ZoomIn:
            if (far) __aspmapSubmit(m.id, box[0], box[1]);
            else __aspmapZoom(m, p, true, 0);
            break;
        case T.ZoomOut:
            __aspmapZoom(m, p, false, 0);
            break;
        case T.ZoomExtent: case T.InfoTool: case T.InfoWindowTool: case T.PointTool:
            __aspmapSubmit(m.id, [p.x], [p.y]);
            break;
        case T.RectangleTool:
            if (far) __aspmapSubmit(m.id, box[0], box[1]);
            else __aspmapCancel(m);
            break;
        case T.LineTool:
            if (far) __aspmapSubmit(m.id, [s.x, p.x], [s.y, p.y]);
            else __aspmapCancel(m);
            break;
        case T.CircleTool:
            if (far) __aspmapSubmit(m.id, [s.x], [s.y], Math.round(__aspmapDist(s, p)));
            else __aspmapCancel(m);
            break;
        case T.PolylineTool: case T.PolygonTool:
            var last = m.pts[m.pts.length - 1];
            if (!last || last.x != p.x || last.y != p.y) m.pts.push(p);
            __aspmapDraw(m, m.pts, d.tool == T.PolygonTool);
            break;
    }
}

// A double click ends a polyline (2+ points) or polygon (3+ points).
function __aspmapFinish(m) {
    var t = __aspmapTool(m), pts = m.pts, xs = [], ys = [];
    if (!(t == AspMapTool.PolylineTool && pts.length >= 2) &&
        !(t == AspMapTool.PolygonTool && pts.length >= 3)) return;
    for (var i = 0; i < pts.length; i++) { xs.push(pts[i].x); ys.push(pts[i].y); }
    __aspmapSubmit(m.id, xs, ys);
}

function __aspmapWheel(m, e) {
    if (!__aspmapFlag(m.id, 'emw')) return;
    e.preventDefault();
    if (e.deltaY) __aspmapZoom(m, __aspmapXY(m, e), e.deltaY < 0, e.deltaY < 0 ? AspMapTool.ZoomIn : AspMapTool.ZoomOut);
}

// Posts a zoom at p, first scaling the map image toward it when zoom animation is on.
function __aspmapZoom(m, p, zoomIn, otool) {
    if (m.posting) return;
    if (m.zoomAnim) {
        var o = p.x + 'px ' + p.y + 'px';
        __aspmapShift(m, zoomIn ? 'scale(2)' : 'scale(0.5)', o);
    }
    __aspmapSubmit(m.id, [p.x], [p.y], 0, otool);
}

// Moves or scales the map's layers (not the drawing canvas) while panning or zooming.
function __aspmapShift(m, transform, origin) {
    var c = m.div.children;
    for (var i = 0; i < c.length; i++) {
        if (c[i].tagName == 'INPUT' || c[i].id == m.id + '_Canvas') continue;
        c[i].style.transition = origin ? 'transform .3s' : '';
        c[i].style.transformOrigin = origin || '';
        c[i].style.transform = transform;
    }
}

function __aspmapDist(a, b) {
    return Math.sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
}

// Draws the tool shape (a polyline, a polygon or, with r, a circle about pts[0]) on the canvas.
function __aspmapDraw(m, pts, closed, r) {
    var ns = 'http://www.w3.org/2000/svg', canvas = document.getElementById(m.id + '_Canvas');
    if (!canvas) return;
    if (!m.svg) {
        m.svg = document.createElementNS(ns, 'svg');
        m.svg.setAttribute('width', m.div.clientWidth);
        m.svg.setAttribute('height', m.div.clientHeight);
        m.svg.style.pointerEvents = 'none';
        canvas.appendChild(m.svg);
    }
    var shape;
    if (r !== undefined) {
        shape = document.createElementNS(ns, 'circle');
        shape.setAttribute('cx', pts[0].x);
        shape.setAttribute('cy', pts[0].y);
        shape.setAttribute('r', r);
    } else {
        var list = [];
        for (var i = 0; i < pts.length; i++) list.push(pts[i].x + ',' + pts[i].y);
        shape = document.createElementNS(ns, closed ? 'polygon' : 'polyline');
        shape.setAttribute('points', list.join(' '));
    }
    shape.setAttribute('fill', 'none');
    shape.setAttribute('stroke', __aspmapGet(m.id, 'tlc') || 'red');
    shape.setAttribute('stroke-width', __aspmapGet(m.id, 'tlw') || '1');
    m.svg.innerHTML = '';
    m.svg.appendChild(shape);
}

function __aspmapCancel(m) {
    m.pts = [];
    m.drag = null;
    if (m.svg) m.svg.innerHTML = '';
}

// Selects a tool (MapToolButton's onclick): swaps the buttons' borders/images and the cursor.
// An Api* tool (100 and up) is posted at once.
function __selectMapTool(mapId, tool, button, arg) {
    if (tool >= 100) {
        __aspmapSubmit(mapId, [0], [0], arg, tool, true);
        return;
    }
    var old = document.getElementById(__aspmapGet(mapId, 'tbutt'));
    if (old && old != button) __aspmapButton(old, false);
    if (button) {
        __aspmapButton(button, true);
        __aspmapSet(mapId, 'tbutt', button.id);
    }
    __aspmapSet(mapId, 'tool', tool);
    __aspmapSet(mapId, 'targ', arg || '');
    var m = __aspmaps[mapId], cursor = button && button.getAttribute('curs');
    if (cursor) __aspmapSet(mapId, 'curs', cursor);
    if (m) {
        m.div.style.cursor = __aspmapGet(mapId, 'curs') || 'default';
        __aspmapCancel(m);
    }
}

function __aspmapButton(button, selected) {
    var border = button.getAttribute(selected ? 'selbord' : 'normbord');
    var img = button.getAttribute(selected ? 'selimg' : 'normimg');
    if (border) button.style.borderStyle = border;
    if (img) button.src = img;
}

// Shows the InfoWindow the server set at pixel x, y; the cross closes it.
function __aspmapInfoWindow(mapId, x, y, html, width) {
    var map = document.getElementById(mapId), w = document.createElement('div');
    if (!map) return;
    w.id = mapId + '_infodiv';
    w.className = 'aspmapitem';
    w.style.cssText = 'position:absolute;z-index:700;background:#fff;border:1px solid #888;' +
        'padding:6px 18px 6px 8px;font:12px sans-serif;box-shadow:2px 2px 6px rgba(0,0,0,.4);' +
        'width:' + width + 'px';
    w.innerHTML = '<a href="#" style="position:absolute;right:4px;top:0;text-decoration:none" ' +
        'onclick="var w=this.parentNode;w.parentNode.removeChild(w);return false">&#215;</a>' + html;
    map.appendChild(w);
    var top = y - w.offsetHeight - 8;
    w.style.left = Math.max(0, Math.min(x - 20, map.clientWidth - w.offsetWidth)) + 'px';
    w.style.top = (top < 0 ? y + 8 : top) + 'px';
}

// The animation timer: calls the server back (RefreshAnimationLayer) and shows its answer.
function __aspmapAnimate(m) {
    // Post the current field values (the animation argument), not those of page load; Mono
    // keeps the callback state on the form object, .NET in globals.
    var f = window.theForm && window.theForm.WebForm_InitCallback ? window.theForm : window;
    if (typeof f.WebForm_InitCallback == 'function') {
        f.__theFormPostData = '';
        f.__theFormPostCollection = [];
        f.WebForm_InitCallback();
    }
    m.callback(__aspmapGet(m.id, 'animarg'), m.id);
}

// The answer: the new image URL (or nothing), the escaped animation argument, the markup.
function __aspmapAnimDone(result, mapId) {
    var m = __aspmaps[mapId], i = result.indexOf('\n'), j = result.indexOf('\n', i + 1);
    var url = result.substring(0, i), div = document.getElementById(mapId + '_animdiv');
    __aspmapSet(mapId, 'animarg', decodeURIComponent(result.substring(i + 1, j)));
    if (div) div.innerHTML = result.substring(j + 1);
    if (url) document.getElementById(mapId + '_Image').src = url;
    setTimeout(function () { __aspmapAnimate(m); }, m.interval);
}

function __aspmapAnimError(message, mapId) {
    var m = __aspmaps[mapId];
    setTimeout(function () { __aspmapAnimate(m); }, m.interval);
}

/* zoom bar */
// The zoom bar of a map: new AspMapZoomBar(zoomBarId, mapId, levelCount, levelHeight,
// showLevels, position). With a position (1 TopLeft, 2 TopRight, 3 BottomLeft, 4 BottomRight)
// the hidden zoom bar div is placed over that corner of the map and shown.
function AspMapZoomBar(id, mapId, levelCount, levelHeight, showLevels, position) {
    this.id = id;
    this.mapId = mapId;
    this.position = position;
    this.margin = 10;
    var self = this;
    if (position > 0) {
        var place = function () { self.place(); };
        if (document.readyState == "complete") place();
        else window.addEventListener("load", place, false);
        window.addEventListener("resize", place, false);
    }
}

// Moves the zoom bar div into the map's corner given by the position.
AspMapZoomBar.prototype.place = function () {
    var div = document.getElementById(this.id);
    var map = document.getElementById(this.mapId);
    if (!div || !map) return;
    var m = map.getBoundingClientRect();
    var ox = 0, oy = 0, parent = div.offsetParent;
    if (parent && parent != document.body && parent != document.documentElement) {
        var p = parent.getBoundingClientRect();
        ox = p.left - parent.scrollLeft; oy = p.top - parent.scrollTop;
    } else {
        ox = -(window.pageXOffset || document.documentElement.scrollLeft);
        oy = -(window.pageYOffset || document.documentElement.scrollTop);
    }
    var right = this.position == 2 || this.position == 4;
    var bottom = this.position == 3 || this.position == 4;
    var x = right ? m.right - div.offsetWidth - this.margin : m.left + this.margin;
    var y = bottom ? m.bottom - div.offsetHeight - this.margin : m.top + this.margin;
    div.style.left = Math.round(x - ox) + "px";
    div.style.top = Math.round(y - oy) + "px";
    div.style.visibility = "visible";
};

// Posts a pan or zoom of the zoom bar as an API call of the map (its override tool):
// cmd n/s/e/w pans by arg percent of the map size, home zooms to the full extent,
// in/out zoom one level, level sets the zoom level arg.
function __doPanZoom(zoomBarVar, mapId, cmd, arg) {
    var tools = { home: 100, n: 101, s: 101, e: 101, w: 101, "in": 102, out: 103, level: 104 };
    var otool = tools[cmd], map = document.getElementById(mapId);
    if (!otool || !map) return false;
    var x = 0, y = 0;
    if (otool == 101) {
        var dx = Math.round(map.offsetWidth * arg / 100), dy = Math.round(map.offsetHeight * arg / 100);
        x = cmd == "e" ? dx : (cmd == "w" ? -dx : 0);
        y = cmd == "s" ? dy : (cmd == "n" ? -dy : 0);
    }
    __aspmapSubmit(mapId, [x], [y], cmd == "level" ? arg : 0, otool, true);
    return false;
}
/* end zoom bar */
