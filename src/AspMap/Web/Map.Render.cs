using System;
using System.Drawing;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AspMap.Web
{
    /// <summary>
    /// The rendering half of the Map control. The control writes (inside the page's form):
    /// <code>
    /// div#ClientID (position:relative; overflow:hidden; width/height of the map)
    ///   img#ClientIDtile{n} / img#ClientIDwms{n}  tile and WMS layers, z-index 100+
    ///   img#ClientID_Image (JavaScript) or input#ClientID_Image type=image (NoScript)
    ///                                      the map image, position:absolute at 0,0, z-index 300
    ///   hotspots, markers, div#ClientID_animdiv (z-index 400)
    ///   div#ClientID_Canvas                 tool drawing surface (JavaScript only), z-index 500
    ///   hidden inputs: the named fields posted back (_tool, _otool, _x, _y, _arg, _targ, _tbutt,
    ///     _vis, at, animint, _animarg, _viewst, _api, _curs, _curspan, _mpp) and the id-only
    ///     fields Map.cs names, for client scripts (_dpp, _xd, _yd, _upp, _xu, _yu, _tlw, _tlc, _mis,
    ///     _fts, _kms, _mts, _rf, _enpan, _emw, zoom, zlct, scl, blservice, bltype, blkey, blvisible)
    /// </code>
    /// Numbers are written with the invariant culture; flags are "1" or "0".
    /// </summary>
    public partial class Map
    {
        public Map()
        {
            m_hotspots = new MapHotspots(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            DelayLoad();
            if (IsDesignMode)
            {
                DesignModeHtml(writer);
                return;
            }

            AddAttributesToRender(writer);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
            if (!m_visible)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
            }
            if (!string.IsNullOrEmpty(m_bkImageUrl))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundImage,
                    "url(" + ResolveUrl(m_bkImageUrl) + ")");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            RenderLayers(writer);

            writer.AddAttribute(HtmlTextWriterAttribute.Id, MapImageID);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, GetImageLink());
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, ((int)Width.Value).ToString());
            writer.AddAttribute(HtmlTextWriterAttribute.Height, ((int)Height.Value).ToString());
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Left, "0px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "0px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "300");
            writer.AddStyleAttribute("border", "0px");
            RenderMapImageTag(writer);

            RenderHotspots(writer);
            RenderMarkers(writer);
            RenderAnimationDiv(writer);

            if (RenderClientSideUI)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, MapCanvasID);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Left, "0px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "0px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "500");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderEndTag();
            }

            RenderHiddenFields(writer);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Tile and WMS layers become images under the map image, the bottom layer (index 0) first.
        /// </summary>
        private unsafe void RenderLayers(HtmlTextWriter writer)
        {
            int tileIndex = 0;
            int wmsIndex = 0;
            int zIndex = 100;
            for (int i = 0; i < LayerCount; i++)
            {
                Layer layer = this[i];
                if (!m_map.IsLayerVisible(layer))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(layer.GetTileLayerID()))
                {
                    RenderTileLayer(writer, i, zIndex++, &tileIndex);
                }
                else if (layer.GetWmsLayer() != null)
                {
                    RenderWmsLayer(writer, i, zIndex++, wmsIndex++);
                }
            }
        }

        private void RenderHiddenFields(HtmlTextWriter writer)
        {
            RenderHidden(writer, MapToolName, MapToolID, ((int)MapTool).ToString());
            RenderHidden(writer, OverrideToolName, OverrideToolID, string.Empty);
            RenderHidden(writer, InputCoordName_X, InputCoordID_X, string.Empty);
            RenderHidden(writer, InputCoordName_Y, InputCoordID_Y, string.Empty);
            RenderHidden(writer, InputArgsName, InputArgsID, string.Empty);
            RenderHidden(writer, ToolArgName, ToolArgID, m_toolArgument);
            RenderHidden(writer, ToolButtonName, ToolButtonID, m_toolButton);
            RenderHidden(writer, VisibleName, VisibleID, Flag(m_visible));
            RenderHidden(writer, InputAutoTrackName, InputAutoTrackID, Flag(m_enableAnimation));
            RenderHidden(writer, AnimationIntervalName, AnimationIntervalID, m_AnimationInterval.ToString());
            RenderHidden(writer, AnimationArgumentName, AnimationArgumentID, string.Empty);
            RenderHidden(writer, ApiCallName, ApiCallID, "0");
            RenderHidden(writer, CursorName, CursorID, m_cursor);
            RenderHidden(writer, PanCursorName, PanCursorID, m_panCursor);
            RenderHidden(writer, ViewStateName, ViewStateID, _SaveViewState() as string);

            CenterCoordInfo info = GetCenterCoordInfo();
            RenderHidden(writer, MetersPerPixelName, MetersPerPixelID,
                ConvertToString(ConvertDistance(info.unitsPerPixel, MapUnit, MeasureUnit.Meter)));
            RenderHidden(writer, null, DegreesPerPixelID, ConvertToString(info.degreesPerPixel));
            RenderHidden(writer, null, XDegreesID, ConvertToString(info.longitude));
            RenderHidden(writer, null, YDegreesID, ConvertToString(info.latitude));
            RenderHidden(writer, null, UnitsPerPixelID, ConvertToString(info.unitsPerPixel));
            RenderHidden(writer, null, XUnitsID, ConvertToString(info.x));
            RenderHidden(writer, null, YUnitsID, ConvertToString(info.y));

            RenderHidden(writer, null, LineWidthID, m_toolShape.LineWidth.ToString());
            RenderHidden(writer, null, LineColorID, ColorTranslator.ToHtml(m_toolShape.LineColor));
            RenderHidden(writer, null, MilesStringID, "mi");
            RenderHidden(writer, null, FeetStringID, "ft");
            RenderHidden(writer, null, KilometersStringID, "km");
            RenderHidden(writer, null, MetersStringID, "m");
            RenderHidden(writer, null, RefreshFlagID, "0");
            RenderHidden(writer, null, EnablePanID, Flag(m_enablePan));
            RenderHidden(writer, null, EnableMouseWheelID, Flag(m_enableMouseWheel));
            RenderHidden(writer, null, ZoomLevelID, IsZoomLevelNavigation() ? m_zoomLevel.ToString() : "-1");
            RenderHidden(writer, null, ZoomLevelCountID, GetZoomLevelCount().ToString());
            RenderHidden(writer, null, MapScaleID, ConvertToString(MapScale));

            BackgroundLayer backLayer = BackgroundLayer;
            if (backLayer != null)
            {
                RenderHidden(writer, null, BackLayerServiceID, backLayer.GetServiceName());
                RenderHidden(writer, null, BackLayerTypeID, backLayer.GetMapType().ToString());
                RenderHidden(writer, null, ClientID + "blkey", backLayer.GetKey());
                RenderHidden(writer, null, BackLayerVisibleID, "1");
            }
        }

        private static void RenderHidden(HtmlTextWriter writer, string name, string id, string value)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            if (name != null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Name, name);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, value ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Nothing in the control or its scripts prints through a frame, so no frame is registered.
        /// </summary>
        private void RegisterPrintFrame()
        {
        }

        /// <summary>
        /// The URL of a file embedded in the assembly (it needs a WebResource attribute).
        /// </summary>
        internal string GetEmbedFileUrl(string fileName)
        {
            if (Page == null)
            {
                return string.Empty;
            }
            return Page.ClientScript.GetWebResourceUrl(typeof(Map), fileName);
        }

        /// <summary>
        /// The map scale of a zoom level; without that level, the engine's current scale.
        /// </summary>
        internal double ToScale(int zoomLevel)
        {
            ZoomLevels levels = m_map.m_levels;
            if (levels != null && zoomLevel >= 0 && zoomLevel < levels.Count)
            {
                return levels[zoomLevel].Scale;
            }
            return m_map.MapScale;
        }
    }
}
