/*
 * Checks two plugin behaviours against the Host fixture shared through the "Host" xUnit
 * collection. The first is which items the item picker lists around a tower's storage window, read
 * back from the picker's private fields by reflection. The second is that Import consumes exactly
 * the block Export wrote.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GlobalProliferatorSupply.Tests
{
    [Collection("Host")]
    public class PickerTests
    {
        /// <summary>
        /// The Host argument goes unused; asking for it makes xUnit create the collection's shared
        /// fixture before this test runs.
        /// </summary>
        public PickerTests(Host host) { }

        /// <summary>
        /// RefreshIcons fills protoArray from the front, so the listed items are its non-null
        /// prefix. Every later slot must be null, and each listed item's icon index must match the
        /// game's icon set. Returns the listed IDs in order.
        /// </summary>
        private static int[] Listed(UIItemPicker picker)
        {
            picker.RefreshIcons();
            var protos = (ItemProto[])typeof(UIItemPicker).GetField("protoArray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picker);
            var icons = (uint[])typeof(UIItemPicker).GetField("indexArray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picker);
            int n = protos.TakeWhile(p => p != null).Count();
            Assert.All(protos.Skip(n), p => Assert.Null(p));
            Assert.Equal(protos.Take(n).Select(p => GameMain.iconSet.itemIconIndex[p.ID]), icons.Take(n));
            return protos.Take(n).Select(p => p.ID).ToArray();
        }

        [Fact]
        public void TowerPickerOffersOnlyTheProliferators()
        {
            var p = new Planet(201, (9600, 0, 0), (2103, 0, 0));
            var window = new UIStationWindow { transport = p.Factory.transport };
            var fromOurs = new UIItemPicker { onReturn = new UIStationStorage { station = p.Factory.transport.stationPool[1] }.OnItemPickerReturn };
            var fromPlain = new UIItemPicker { onReturn = new UIStationStorage { station = p.Factory.transport.stationPool[2] }.OnItemPickerReturn };
            int[] proliferators = { 1141, 1142, 1143 };
            int[] all = LDB.items.dataArray.Select(i => i.ID).ToArray();

            // With station 1's window open, a fresh picker lists only the three IDs. After the
            // window closes, a picker returning to station 1's storage still does. Station 2
            // limits neither case.
            window.stationId = 1;
            window._OnOpen();
            Assert.Equal(proliferators, Listed(new UIItemPicker()));
            window._OnClose();
            Assert.Equal(proliferators, Listed(fromOurs));

            window.stationId = 2;
            window._OnOpen();
            Assert.Equal(all, Listed(fromPlain));
            window._OnClose();
            Assert.Equal(all, Listed(new UIItemPicker()));
        }
    }

    [Collection("Host")]
    public class SaveTests
    {
        private readonly Host host;
        public SaveTests(Host host) { this.host = host; }

        [Fact]
        public void ImportReadsBackTheExportedBlockWhole()
        {
            var stream = new MemoryStream();
            host.Plugin.Export(new BinaryWriter(stream));
            Assert.True(stream.Length > 0);
            // Rewinding and then comparing Position with Length shows Import reads neither fewer
            // nor more bytes than Export wrote.
            stream.Position = 0;
            host.Plugin.Import(new BinaryReader(stream));
            Assert.Equal(stream.Length, stream.Position);
        }
    }
}
