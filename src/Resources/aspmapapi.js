/* AspMap client API: AspMap_GetMap('MapClientID') returns an object whose calls post the Api*
   commands the map handles on the server. Points are in the map's ClientCoordinateType
   (provider coordinates, or longitude/latitude). Needs aspmapclient.js. */

function AspMapApi(mapId) {
    this.id = mapId;
}

AspMapApi.prototype = {
    post: function (cmd, xs, ys, arg) { __aspmapSubmit(this.id, xs, ys, arg, cmd, true); },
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
    resize: function (width, height) { this.post(109, [width], [height], 0); }
};

function AspMap_GetMap(mapId) {
    return new AspMapApi(mapId);
}
