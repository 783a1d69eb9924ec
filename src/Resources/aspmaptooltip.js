/* AspMap tooltips: hotspots, markers and animation events show their text (HTML) in the
   page's tooltip div while the mouse is over them. */

function __aspmapShowTip(tipId, e, html) {
    var tip = document.getElementById(tipId);
    if (!tip) return;
    tip.innerHTML = html;
    tip.style.visibility = 'visible';
    __aspmapMoveTip(tipId, e);
}

function __aspmapMoveTip(tipId, e) {
    var tip = document.getElementById(tipId);
    if (!tip) return;
    var x = e.clientX + 12, y = e.clientY + 16;
    var w = document.documentElement.clientWidth, h = document.documentElement.clientHeight;
    if (x + tip.offsetWidth > w) x = Math.max(0, e.clientX - tip.offsetWidth - 4);
    if (y + tip.offsetHeight > h) y = Math.max(0, e.clientY - tip.offsetHeight - 4);
    tip.style.left = x + 'px';
    tip.style.top = y + 'px';
}

function __aspmapHideTip(tipId) {
    var tip = document.getElementById(tipId);
    if (tip) tip.style.visibility = 'hidden';
}
