using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using TelriLin.Common.PersistenceProviders;
using TelriLin.Common.RegistryTools;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Common.RegistryTools;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Xunit;

namespace TelriLin.Tests
{
    public class CommonTests : IDisposable
    {
        private readonly IMspLog _log = new MspLog("CommonTests");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "CommonTests-" + Guid.NewGuid());

        public CommonTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        [Serializable]
        public class Persisted { public List<string> Names = new List<string>(); }

        [Fact]
        public void BinaryPersistence_SavesLoadsAndRefusesUnlistedTypes()
        {
            string path = Path.Combine(_dir, "sub", "set.bin");
            var provider = new BinaryPersistenceProvider<Dictionary<Guid, List<string>>>(_log);
            var id = Guid.NewGuid();
            provider.Save(path, new Dictionary<Guid, List<string>> { { id, new List<string> { "a", "b" } } });
            Assert.Equal(new[] { "a", "b" }, provider.Load(path)[id]);
            // A save that fails midway keeps the file that was there.
            new BinaryPersistenceProvider<object>(_log).Save(path, new List<object> { "c", new System.Diagnostics.Stopwatch() });
            Assert.Equal(new[] { "a", "b" }, provider.Load(path)?[id]);

            // A file holding a type from an assembly that the binder does not allow loads as null.
            new BinaryPersistenceProvider<object>(_log).Save(path, new Persisted());
            Assert.Null(new BinaryPersistenceProvider<object>(_log).Load(path));
            Assert.Null(provider.Load(Path.Combine(_dir, "missing.bin")));
        }

        [Fact]
        public void XmlSerializerStore_ReturnsOneSerializerPerTypeAndRoot()
        {
            var root = new XmlRootAttribute("Names");
            var serializer = XmlSerializerStore.Get(typeof(List<string>), root);
            Assert.Same(serializer, XmlSerializerStore.Get(typeof(List<string>), new XmlRootAttribute("Names")));
            var writer = new StringWriter();
            serializer.Serialize(writer, new List<string> { "x" });
            Assert.Contains("<Names", writer.ToString());
        }

        [Fact]
        public void RegistryEntryUtils_WritesReadsAndDeletesValues()
        {
            var utils = new RegistryEntryUtils(_log);
            string subKey = @"Software\TelriLinTests\" + Guid.NewGuid().ToString("N");
            var dword = new RegistryEntry(RegistryEntryHive.CurrentUser, subKey, "Count", RegistryEntryDataType.DWord);
            var multi = new RegistryEntry(RegistryEntryHive.CurrentUser, subKey, "Names", RegistryEntryDataType.MultiString);

            utils.SetData(dword, 42, true);
            utils.SetData(multi, new[] { "a", "b" }, true);
            Assert.Equal(42, utils.GetData(dword));
            Assert.Equal(new[] { "a", "b" }, (string[])utils.GetData(multi));
            Assert.Contains("Count", utils.GetValueNames(dword));

            utils.DeleteValue(dword);
            Assert.False(utils.ValueExists(dword));
            Assert.Null(utils.GetData(dword));
            Assert.True(utils.DeleteSubKeyTree(new RegistryEntry(RegistryEntryHive.CurrentUser, subKey)));
            Assert.False(utils.SubKeyExists(new RegistryEntry(RegistryEntryHive.CurrentUser, subKey)));
        }

        [Fact]
        public void EncryptionAndCollectionUtilities()
        {
            Assert.Equal("secret", EncryptionUtility.Deobfuscate(EncryptionUtility.Obfuscate("secret")));
            Assert.Equal("ABCD", EncryptionUtility.GetKey(new[] { 0x41424344 }));
            Assert.Equal("AB", EncryptionUtility.GetKey(new[] { 0x41422020 }));

            var set = CollectionUtility.CartesianSet(new[] { new[] { 1, 2 }, new[] { 3, 4 } })
                .Select(s => string.Join(",", s)).ToList();
            Assert.Equal(new[] { "1,3", "1,4", "2,3", "2,4" }, set);
        }

        [Fact]
        public void FileIoUtility_HashesChecksumsZipAndTrust()
        {
            var io = new FileIoUtility(_log);
            string file = Path.Combine(_dir, "abc.txt");
            File.WriteAllText(file, "abc");
            string sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", io.ComputeFileHashSha1(file));
            Assert.Equal(sha256, io.ComputeFileHashSha256(file));
            Assert.True(io.VerifyFileChecksums(file, sha256.ToUpperInvariant(), null));
            Assert.False(io.VerifyFileChecksums(file, sha256, "00"));
            Assert.False(io.VerifyFileChecksums(file, null, ""));

            string zip = Path.Combine(_dir, "data.zip");
            using (var output = new ZipOutputStream(File.Create(zip)) { Password = "pw" })
            {
                output.PutNextEntry(new ZipEntry("inner"));
                var bytes = System.Text.Encoding.UTF8.GetBytes("zipped text");
                output.Write(bytes, 0, bytes.Length);
            }
            using (var stream = io.UnCompressFileFromZipWithPassword(zip, "inner", "pw"))
                Assert.Equal("zipped text", new StreamReader(stream).ReadToEnd());
            Assert.ThrowsAny<Exception>(() => io.UnCompressFileFromZipWithPassword(zip, "inner", "wrong"));

            Assert.Equal("a_b", FileIoUtility.GetSafeFileName("a/b"));
            // The trust provider stand-in trusts an existing file and refuses a missing one.
            Assert.True(io.VerifyWinTrust(file));
            Assert.True(io.VerifyCompanyTrust(file));
            Assert.False(io.VerifyCompanyTrust(Path.Combine(_dir, "missing.dll")));
        }
    }
}
