/*
 * Builds the HTML page for the map control by filling placeholders in a page template. Compile
 * takes the template text and swaps in the Maps API key parameter, a JavaScript array literal
 * built from the MapData points and the upper-cased map type, then returns the finished page. Text
 * fields pass through EscapeJs before they land inside single-quoted JavaScript strings. In the
 * page, the initMap callback runs once the Maps script has loaded. It places a marker with an open
 * info window for each point and fits the view to all markers.
 */
using System;

namespace vpnbox_map
{
    internal class MapTemplate
    {
        /// <summary>
        /// Compile fills the {{POINTS}}, {{TYPE}} and {{KEY}} placeholders; because this is a
        /// verbatim string, each doubled quote stands for one quote. The page reads only entries 0,
        /// 1 and 2 of each location (name, latitude, longitude) and shows the name as a text node,
        /// so it is never parsed as HTML. After fitBounds, the one-time idle listener zooms out one
        /// level from the fitted view.
        /// </summary>
        public const string Index = @"
        <!DOCTYPE html>
        <html>
          <head>
            <title>Map</title>
            <meta http-equiv=""x-ua-compatible"" content=""IE=edge"">
            <meta name=""viewport"" content=""initial-scale=1.0"">
            <meta charset=""utf-8"">
            <style>
              /* Always set the map height explicitly to define the size of the div
               * element that contains the map. */
              #map {
                height: 100%;
              }
              /* Optional: Makes the sample page fill the window. */
              html, body {
                height: 100%;
                margin: 0;
                padding: 0;
              }
			//.gm-style-iw + div {display: none;}
            </style>
          </head>
          <body>
            <div id=""map""></div>
            <script>
              var map;
              function initMap() {
                    // Name, Latitude, Longitude, Description, DI1, DI2, DO1, DO2, DIDO1, DIDO2, HasGps, GpsISValid
                    var bounds = new google.maps.LatLngBounds();
                    var locations = [
                        {{POINTS}}
                    ];
                    var map = new google.maps.Map(document.getElementById('map'), {
                        mapTypeId: google.maps.MapTypeId.{{TYPE}},
                        streetViewControl: false
                    });

                    for (var i = 0; i < locations.length; i++) {
                        var locaion = locations[i];
                        var marker = new google.maps.Marker({
                          position: new google.maps.LatLng(parseFloat(locations[i][1]), parseFloat(locations[i][2])),
                          map: map
                        });

                        bounds.extend(marker.position);
                        attachMessage(marker, locaion);
                    }
            
                    function attachMessage(marker, location) {
                        var infowindow = new google.maps.InfoWindow({
                            content: document.createTextNode(location[0])
                        });

                        infowindow.open(map, marker);
                        marker.addListener('click', function () {
                            infowindow.open(marker.get('map'), marker);
                        });

                        //marker.setIcon(pinSymbol('#ff0'));
                    }

                    function pinSymbol(color) {
                        // marker.setIcon('http://maps.google.com/mapfiles/ms/icons/green-dot.png');
                        //marker.setIcon('http://maps.google.com/mapfiles/ms/icons/yellow-dot.png');        
                        return {
                            path: 'M 0,0 -1,-2 V -43 H 1 V -2 z M 1,-40 H 30 V -20 H 1 z',
                            fillColor: color,
                            fillOpacity: 1,
                            strokeColor: '#000',
                            strokeWeight: 1,
                            scale: 1,
                        };
                    }

                    map.fitBounds(bounds);
                    var listener = google.maps.event.addListenerOnce(map, ""idle"", function () {
                        map.setZoom(map.getZoom() - 1);
                    });
              }
            </script>
            <script src=""https://maps.googleapis.com/maps/api/js?{{KEY}}callback=initMap"" async defer></script>
          </body>
        </html>";
        private string key;
        private string template;

        public MapTemplate(string key, string template = Index)
        {
            this.key = key;
            this.template = template;
        }

        /// <summary>
        /// data.Points is enumerated directly, so it must not be null.
        /// </summary>
        public string Compile(MapData data, string template = Index)
        {
            // A null or empty template falls back to Index.
            if (string.IsNullOrEmpty(template))
                template = Index;

            // With key "abc" the script URL becomes "js?key=abc&callback=initMap"; with no key it
            // is "js?callback=initMap".
            if (string.IsNullOrEmpty(key))
                template = template.Replace("{{KEY}}", "");
            else
                template = template.Replace("{{KEY}}", "key=YOUR_API_KEY&".Replace("YOUR_API_KEY", key));

            // Each entry ends with a comma, which a JavaScript array literal accepts. With no
            // points this stays empty and the page gets an empty locations array.
            string points = "";
            foreach (var p in data.Points)
            {
                // A point named "A" at "1.5", "2.5" with description "d", DI2 = 1 and HasGps set
                // gives ['A', '1.5', '2.5', 'd', 0, 1, 0, 0, 0, 0, true, false],. A null text
                // field formats as '' because string.Format writes null arguments as empty.
                points += string.Format("['{0}', '{1}', '{2}', '{3}', {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}],", EscapeJs(p.Name), EscapeJs(p.Latitude), EscapeJs(p.Longitude), EscapeJs(p.Description), p.DI1.ToString().ToLower(), p.DI2.ToString().ToLower(),
                    p.DO1.ToString().ToLower(), p.DO2.ToString().ToLower(), p.DIDO1.ToString().ToLower(), p.DIDO2.ToString().ToLower(), p.HasGps ? "true" : "false", p.GpsISValid ? "true" : "false");
            }
            // The enum name is upper-cased to match the Maps constants, so MapType.satellite
            // becomes google.maps.MapTypeId.SATELLITE.
            return template.Replace("{{POINTS}}", points).Replace("{{TYPE}}",data.Type.ToString().ToUpper()).Replace("{{ZOOM}}",data.Zoom.ToString());
        }

        /// <summary>
        /// Makes text usable inside a quoted JavaScript string within an HTML script block; null
        /// passes through unchanged.
        /// </summary>
        private static string EscapeJs(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")
                .Replace("<", "\\u003C").Replace(">", "\\u003E").Replace("&", "\\u0026")
                .Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        }

    }
}
