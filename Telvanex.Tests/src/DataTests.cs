/*
 * Tests the result store end to end in a temporary folder made fresh for each test and deleted
 * afterwards. Results are wrapped in SWResultWrapper, saved through ResultToDBHelper on a
 * DBConnector, then read back through a second DBConnector on the same folder and unwrapped with
 * DBResultWrapper, so the checks see what a new connection finds. Other tests cover the protobuf
 * form of DB.ProtoResult, parent and child results, image metadata, the export registry, and the
 * errors for unknown ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ProtoBuf;
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.Data.Results;
using Telvanex.Shared;
using Telvanex.Shared.Data;

namespace Telvanex.Tests
{
    [TestFixture]
    public class DataTests
    {
        /// <summary>
        /// SetUp replaces it with a unique directory per test, so tests share no stored data.
        /// </summary>
        private string folder = "";

        [SetUp]
        public void SetUp()
        {
            folder = Path.Combine(Path.GetTempPath(), "telvanex-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        /// <summary>
        /// One sweep collection holding one forward group of two three-sample channels at sampling
        /// rate 1000; the raw export below does not support it.
        /// </summary>
        private static SWResultWrapper CurveGroup() => new SWResultWrapper
        {
            AcqCol = new AcqCol(AcqCol.Intentions.Sweep)
            {
                new AcqGrp(AcqGrp.TagFwd, new[] { new AcqDat("z", new[] { 1.0, 2.5, -3.0 }), new AcqDat("d", new[] { 0.1, 0.2, 0.3 }) }, 1000.0)
            }
        };

        [Test]
        public void ProtoResultRoundTripsThroughProtobuf()
        {
            // Only CantileverInfo is set, so GetResultType reports that kind; spring constant is
            // left unset to check its Specified flag reads back false.
            var written = new DB.ProtoResult
            {
                CantileverInfo = new DB.CantileverInfo { typeName = "T1", width = 30, length = 120, sensitivity = 45.5, sensitivitySpecified = true, contactType = CantileverInfo.ContactTypes.Sphere2Plane }
            };
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, written);
            // Rewound so deserialization reads from the start of what was written.
            stream.Position = 0;
            var read = Serializer.Deserialize<DB.ProtoResult>(stream);

            Assert.That(read.GetResultType(), Is.EqualTo(DBTypesExtension.ProtoResultType.CantileverInfo));
            Assert.That(read.CantileverInfo.typeName, Is.EqualTo("T1"));
            Assert.That(read.CantileverInfo.length, Is.EqualTo(120));
            Assert.That(read.CantileverInfo.sensitivitySpecified && read.CantileverInfo.sensitivity == 45.5, Is.True);
            Assert.That(read.CantileverInfo.springConstantSpecified, Is.False);
            Assert.That(read.CantileverInfo.contactType, Is.EqualTo(CantileverInfo.ContactTypes.Sphere2Plane));
        }

        [Test]
        public void CurveGroupAndImageSavedAndLoadedBackEqual()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            // Both saves pass no parent and no settings.
            int colId = helper.SaveResult(CurveGroup(), null, null).Id;
            int imageId = helper.SaveResult(new SWResultWrapper { PngImage = png }, null, null).Id;

            // A new connector on the same folder reads only what was stored.
            var store = new DBConnector(folder, false);
            var col = new DBResultWrapper { InnerResult = store.GetResultXml(colId) };
            Assert.That(col.TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.AcqCol));
            var loaded = col.LoadAsAcqCol();
            Assert.That(loaded.Intention, Is.EqualTo(AcqCol.Intentions.Sweep));
            // The intention is checked on the stored proto form as well as on the loaded AcqCol.
            Assert.That(((DB.ProtoResult)col.InnerResult.GetResultData()).AcqCol.intention, Is.EqualTo(DB.AcqCol.Intentions.Sweep));
            var grp = loaded.Single();
            Assert.That(grp.UserTag, Is.EqualTo(AcqGrp.TagFwd));
            Assert.That(grp.SamplingRate, Is.EqualTo(1000.0));
            Assert.That(grp.Channels.Select(c => c.SignalName), Is.EqualTo(new[] { "z", "d" }));
            Assert.That(grp.Channels.First().Data, Is.EqualTo(new[] { 1.0, 2.5, -3.0 }));
            Assert.That(grp.Channels.Last().Data, Is.EqualTo(new[] { 0.1, 0.2, 0.3 }));

            var image = new DBResultWrapper { InnerResult = store.GetResultXml(imageId) };
            Assert.That(image.TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.Image));
            Assert.That(image.LoadAsImage(), Is.EqualTo(png));
        }

        [Test]
        public void ChildIsFoundUnderItsParentAfterReopening()
        {
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            // The empty group is the parent; the image saved with its Id becomes its child rather
            // than a top-level result.
            var group = helper.SaveEmptyGroup();
            helper.SaveResult(new SWResultWrapper { PngImage = new byte[] { 7 } }, group.Id, null);

            // Single() asserts that the group is the only top-level result.
            var top = new DBConnector(folder, false).GetResultsXml().Single();
            Assert.That(top.Id, Is.EqualTo(group.Id));
            Assert.That(top.TypeHint, Is.EqualTo(group.TypeHint));
            var wrapper = new DBResultWrapper { InnerResult = top };
            Assert.That(wrapper.TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.Empty));
            // LoadChilds fills Childs from the store.
            wrapper.LoadChilds();
            Assert.That(wrapper.Childs.Single().LoadAsImage(), Is.EqualTo(new byte[] { 7 }));
        }

        [Test]
        public void PixelSizeMetaDataIsReadBack()
        {
            // Width and height are stored as strings under the image metadata name; reading back
            // must give the same pairs in the same order.
            var size = new List<Tuple<string, string>> { Tuple.Create(MetaDataKeys.ScaledPixelWidthKey, "0.25"), Tuple.Create(MetaDataKeys.ScaledPixelHeightKey, "0.5") };
            var setting = MetaDataHelper.ToResultMetaData(MetaDataKeys.ImageMetaDataName, size);
            int id = new ResultToDBHelper(new DBConnector(folder, false)).SaveResult(new SWResultWrapper { PngImage = new byte[] { 1 } }, null, new[] { setting }).Id;

            var result = new DBConnector(folder, false).GetResultXml(id);
            Assert.That(result.HasSettings, Is.True);
            Assert.That(MetaDataHelper.TryGetMetaData(result, MetaDataKeys.ImageMetaDataName, out var data), Is.True);
            Assert.That(data, Is.EqualTo(size));
            // A metadata name that was never saved gives false.
            Assert.That(MetaDataHelper.TryGetMetaData(result, MetaDataKeys.CantileverDataName, out _), Is.False);
        }

        /// <summary>
        /// Minimal export format: it supports only wrappers holding image bytes and writes a .bin
        /// with the bytes and a .csv with their count.
        /// </summary>
        private class RawExport : ExportInfo
        {
            public RawExport() : base("raw") { }
            public override bool IsExportActive { get; set; } = true;
            public override object GetUserControl() => null!;
            public override bool SupportsType(IResult r) => r is SWResultWrapper { PngImage: not null };

            public override void Export(IResult r, IExportStreamCreator f)
            {
                // Each wrapper takes a file with its extension from the stream creator; the using
                // blocks dispose each writer before the next file is opened.
                using (var bin = new BinaryWriterWrapper(f, ".bin"))
                    bin.Writer.Write(((SWResultWrapper)r).PngImage);
                using (var text = new StreamWriterWrapper(f, ".csv"))
                    text.Writer.Write("n;" + ((SWResultWrapper)r).PngImage.Length);
            }
        }

        [Test]
        public void RegisteredExportFormatWritesItsFiles()
        {
            var format = new RawExport();
            // After registration, lookup for an image result returns this format, while the curve
            // group, which it does not support, gets some other one.
            ExportManager.RegisterExportInfo(format);
            var result = new SWResultWrapper { PngImage = new byte[] { 4, 5, 6 } };

            var found = ExportManager.GetSupportingExportInfo(result);
            Assert.That(found, Is.SameAs(format));
            Assert.That(ExportManager.GetSupportingExportInfo(CurveGroup()), Is.Not.SameAs(format));
            // Folder and base name "out" give out.bin and out.csv in the test folder.
            found.Export(result, folder, "out");

            Assert.That(File.ReadAllBytes(Path.Combine(folder, "out.bin")), Is.EqualTo(new byte[] { 4, 5, 6 }));
            Assert.That(File.ReadAllText(Path.Combine(folder, "out.csv")), Is.EqualTo("n;3"));
        }

        [Test]
        public void NullResultIsSavedAndLoadsAsAnEmptyResult()
        {
            // A null result is stored and comes back as an empty ProtoResult rather than null.
            int id = new DBConnector(folder, false).AddProtoResultXml(null);
            Assert.That(new DBConnector(folder, false).GetResultXml(id).GetResultData(), Is.InstanceOf<Telvanex.DB.ProtoResult>());
        }

        [Test]
        public void UnknownResultIdIsReported()
        {
            var store = new DBConnector(folder, false);
            // Id 5 is unknown both on an empty store and after one group has been saved.
            Assert.That(() => store.GetResultXml(5), Throws.TypeOf<DataException>().With.Message.EqualTo("Result with Id 5 not found in database"));
            new ResultToDBHelper(store).SaveEmptyGroup();
            Assert.That(() => store.GetResultXml(5), Throws.TypeOf<DataException>().With.Message.EqualTo("Result with Id 5 not found in database"));
            // Id 0 is rejected by WrapProtoResultXml itself; for the unknown id 5 the check also
            // covers reading the data, which reports "Nonexisting id".
            Assert.That(() => store.WrapProtoResultXml(5, DBTypesExtension.ProtoResultType.Image).GetResultData(), Throws.ArgumentException.With.Message.EqualTo("Nonexisting id"));
            Assert.That(() => store.WrapProtoResultXml(0, DBTypesExtension.ProtoResultType.Image), Throws.ArgumentException);
        }
    }
}
