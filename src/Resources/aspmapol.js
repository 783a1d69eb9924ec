/*
 * aspmapol.js - draws the xyz tiles of an OSMLayer (Map.BackgroundLayer) under the map image.
 * Reads the map's hidden fields: <id>blservice ("xyz"), <id>blkey (the URL-encoded tile template
 * with ${z}, ${x}, ${y} and optional ${s}), <id>blvisible, <id>_xd/_yd (the center in WGS84) and
 * <id>_upp (web mercator meters per pixel). Tiles are 256 pixels in the spherical mercator grid;
 * the zoom nearest the map's scale is drawn, stretched to the map's scale.
 */
(function () {
    var R = 6378137, HALF = Math.PI * R, RES0 = 2 * HALF / 256;

    function val(id) {
        var e = document.getElementById(id);
        return e ? e.value : null;
    }

    function fill(tpl, z, x, y) {
        return tpl.split('${z}').join(z).split('${x}').join(x).split('${y}').join(y)
            .split('${s}').join('abc'.charAt((x + y) % 3));
    }

    function draw(mapId) {
        var div = document.getElementById(mapId), img = document.getElementById(mapId + '_Image');
        if (!div || !img) return;
        var box = document.getElementById(mapId + '_ol');
        if (!box) {
            box = document.createElement('div');
            box.id = mapId + '_ol';
            box.style.cssText = 'position:absolute;left:0px;top:0px;z-index:50;overflow:visible';
            div.insertBefore(box, div.firstChild);
        }
        box.style.display = val(mapId + 'blvisible') === '0' ? 'none' : '';
        var tpl = decodeURIComponent((val(mapId + 'blkey') || '').replace(/\+/g, ' '));
        var upp = parseFloat(val(mapId + '_upp')), lon = parseFloat(val(mapId + '_xd')),
            lat = parseFloat(val(mapId + '_yd'));
        var w = img.width || div.clientWidth, h = img.height || div.clientHeight;
        var view = [tpl, upp, lon, lat, w, h].join('|');
        if (box.getAttribute('data-view') === view) return;      // the same view: keep the tiles
        box.setAttribute('data-view', view);
        box.innerHTML = '';
        if (!tpl || !(upp > 0) || isNaN(lon) || isNaN(lat)) return;

        var cx = R * lon * Math.PI / 180;
        var cy = R * Math.log(Math.tan(Math.PI / 4 + lat * Math.PI / 360));
        var z = Math.max(0, Math.min(19, Math.round(Math.log(RES0 / upp) / Math.LN2)));
        var n = Math.pow(2, z), px = 256 * RES0 / n / upp;      // a tile's size on screen
        var ox = (cx + HALF) / upp - w / 2, oy = (HALF - cy) / upp - h / 2; // view's top left
        var x0 = Math.floor(ox / px), x1 = Math.floor((ox + w) / px);
        var y0 = Math.max(0, Math.floor(oy / px)), y1 = Math.min(n - 1, Math.floor((oy + h) / px));
        for (var ty = y0; ty <= y1; ty++) {
            for (var tx = x0; tx <= x1; tx++) {
                var t = document.createElement('img');
                var left = Math.round(tx * px - ox), top = Math.round(ty * px - oy);
                t.src = fill(tpl, z, ((tx % n) + n) % n, ty);
                t.alt = '';
                t.style.cssText = 'position:absolute;border:0px;left:' + left + 'px;top:' + top +
                    'px;width:' + (Math.round((tx + 1) * px - ox) - left) + 'px;height:' +
                    (Math.round((ty + 1) * px - oy) - top) + 'px';
                box.appendChild(t);
            }
        }
    }

    /* The client script moves the map div's children (these tiles too) while panning; a new map
       image means a new view. */
    function attach(mapId) {
        var img = document.getElementById(mapId + '_Image');
        if (!img) return;
        img.addEventListener('load', function () { draw(mapId); });
        draw(mapId);
    }

    function init() {
        var inputs = document.getElementsByTagName('input');
        for (var i = 0; i < inputs.length; i++) {
            var id = inputs[i].id || '';
            if (/blservice$/.test(id) && inputs[i].value === 'xyz')
                attach(id.substring(0, id.length - 'blservice'.length));
        }
    }

    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', init);
    else
        init();
})();
