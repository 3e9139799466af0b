/*
 * Checks the page that Map writes from MapData. The Reload helper renders into a temp subfolder
 * and reads the file back, and each test asserts on substrings of that text.
 */
using System.IO;
using vpnbox_map;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The pins page that Map.Reload writes to _map_cache.html and points the browser at.
    /// </summary>
    public class MapTests
    {
        private static string Reload(MapData data)
        {
            // CreateDirectory returns the existing folder, so every call rewrites the same file.
            string workdir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vpnbox-map-test")).FullName;
            new Map(workdir).Reload(data);
            return File.ReadAllText(Path.Combine(workdir, "_map_cache.html"));
        }

        [Fact]
        public void KeyAndTypeGoIntoTheScriptAddressAndTheMap()
        {
            string page = Reload(new MapData { Key = "K123", Type = MapType.hybrid });
            Assert.Contains("maps/api/js?key=K123&callback=initMap", page);
            Assert.Contains("google.maps.MapTypeId.HYBRID,", page);

            // Without a Key, the key parameter is left out of the script address entirely.
            Assert.Contains("maps/api/js?callback=initMap", Reload(new MapData()));
        }

        [Fact]
        public void WithoutAWorkFolderThePageGoesToTheTempFolder()
        {
            string cache = Path.Combine(Path.GetTempPath(), "_map_cache.html");
            File.Delete(cache);
            // The constructor alone writes the page, here into the temp folder itself.
            new Map();
            Assert.Contains("callback=initMap", File.ReadAllText(cache));
        }

        [Fact]
        public void PointTextIsEscapedForTheScript()
        {
            var data = new MapData();
            data.Points.Add(new MapPoint { Name = "It's \"A\"\r\n</script><script>x()", Latitude = "45.1", Longitude = "9.2", Description = "a & b", DI1 = 1, HasGps = true });
            string page = Reload(data);
            Assert.Contains(@"['It\'s \""A\""\r\n\u003C/script\u003E\u003Cscript\u003Ex()', '45.1', '9.2', 'a \u0026 b', 1, 0, 0, 0, 0, 0, true, false],", page);
            Assert.DoesNotContain("<script>x()", page);
        }
    }
}
