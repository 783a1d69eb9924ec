/* AspMap client API: AspMap_GetMap('MapClientID') returns an object whose calls post the Api*
   commands the map handles on the server. Points are in the map's ClientCoordinateType
   (provider coordinates, or longitude/latitude). Needs aspmapclient.js. */

function AspMapApi(mapId) {
    this.id = mapId;
}

AspMapApi.prototype = {
    post: function (cmd, xs, ys, arg) {
        var t = parseInt(__aspmapGet(this.id, 'tool'), 10);
        if (!(t >= 1 && t <= 12)) __aspmapSet(this.id, 'tool', 1);
        __aspmapSubmit(this.id, xs, ys, arg, cmd, true);
    },
    zoomFull: function () { this.post(100, [0], [0], 0); },
    // Moves the view by dx, dy pixels (east and south positive).
    pan: function (dx, dy) { this.post(101, [dx], [dy], 0); },
    zoomIn: function () { this.post(102, [0], [0], 0); },
    zoomOut: function () { this.post(103, [0], [0], 0); },
    setZoomLevel: function (level) { this.post(104, [0], [0], level); },
    centerAt: function (x, y) { this.post(105, [x], [y], 0); },
    setMapScale: function (scale) { this.post(106, [0], [0], scale); },
    centerAndZoom: function (x, y, level) { this.post(107, [x], [y], level); },
    centerAndScale: function (x, y, scale) { this.post(108, [x], [y], scale); },
    resize: function (width, height) { this.post(109, [width], [height], 0); },

    // The view as rendered: zoom level (-1 without zoom levels), scale, centre.
    getZoomLevel: function () { return parseInt(document.getElementById(this.id + 'zoom').value, 10); },
    getMapScale: function () { return parseFloat(document.getElementById(this.id + 'scl').value); },
    getCenter: function (lonLat) {
        var s = lonLat ? ['xd', 'yd'] : ['xu', 'yu'];
        return { x: parseFloat(__aspmapGet(this.id, s[0])), y: parseFloat(__aspmapGet(this.id, s[1])) };
    }
};

function AspMap_GetMap(mapId) {
    return new AspMapApi(mapId);
}
