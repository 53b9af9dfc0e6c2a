/*
 * Exercises the file-backed document store in a fresh temporary root: writing and reading
 * documents, typed save and load, moving, deleting, folders, refusing paths outside the root, and
 * holding back moves and deletes while a document is open. It also checks that an external process
 * can produce more output than a pipe holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using DocumentStore;
using Xunit;

namespace Tests
{
    public class DocumentStoreTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly FileDocumentStore store;

        public DocumentStoreTests()
        {
            // The second argument is passed as 4096 in both stores the tests create.
            store = new FileDocumentStore(root, 4096);
            Assert.True(store.Initialize());
        }

        public void Dispose() => Directory.Delete(root, true);

        private void Write(string path, string text)
        {
            using (var stream = store.Create(path))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public async Task CreatedDocument_ReadsBackThroughOpenAndLoad()
        {
            Write("jobs/a.job", "job data");

            Assert.True(store.Contains("jobs/a.job"));
            using (var reader = new StreamReader(store.Open("jobs/a.job")))
                Assert.Equal("job data", reader.ReadToEnd());
            Assert.Equal("job data", Encoding.UTF8.GetString(await store.Load("jobs/a.job")));
            // The size is in bytes: "job data" is 8 bytes in UTF-8.
            Assert.Equal(8, store.GetDocumentInfo("jobs/a.job").Size);
            // Creating over an existing document throws unless overwrite is set.
            Assert.Throws<IOException>(() => store.Create("jobs/a.job"));

            using (var stream = store.Create("jobs/a.job", overwrite: true))
                stream.WriteByte((byte)'b');
            // Overwriting truncates: only the single new byte is left, with nothing of the old
            // data.
            Assert.Equal("b", Encoding.UTF8.GetString(await store.Load("jobs/a.job")));
        }

        [Fact]
        public async Task TypedDocument_SavesAndLoads()
        {
            await store.Save("settings.bin", new List<string> { "a", "b" });
            Assert.Equal(new List<string> { "a", "b" }, await store.Load<List<string>>("settings.bin"));

            // A document holding other types than the expected one is refused before any is made.
            await store.Save("other.bin", new Version(1, 2));
            await Assert.ThrowsAsync<SerializationException>(() => store.Load<List<string>>("other.bin"));
        }

        [Fact]
        public void ExternalProcess_WithMoreOutputThanAPipeHolds_Succeeds()
        {
            // 200000 bytes is more than a pipe buffer holds, so the run can only succeed if output
            // is read while the process is still writing. The shell path means this test needs a
            // Unix-like system.
            var result = ExternalProcess.Run("/bin/sh", "-c \"yes | head -c 200000\"");
            Assert.True(result.Success);
            Assert.Equal(200000, result.StandardOutput.Length);
        }

        [Fact]
        public async Task MoveDeleteAndFolders()
        {
            Write("in/a.job", "a");
            Write("in/b.job", "b");
            store.CreateFolder("in/sub");

            // Moving creates the missing destination folder "out".
            Assert.True(await store.Move("in/a.job", "out/a.job"));
            Assert.False(store.Contains("in/a.job"));
            Assert.Equal(new[] { "a.job" }, store.ListDocuments("out"));
            Assert.Equal(new[] { "b.job" }, store.ListDocuments("in"));
            Assert.Equal(new[] { "sub" }, store.ListFolders("in"));
            // Listing a folder that does not exist gives an empty list rather than throwing.
            Assert.Empty(store.ListDocuments("missing"));

            Assert.True(await store.Delete("in/b.job"));
            // Deleting a document that is already gone still returns true.
            Assert.True(await store.Delete("in/b.job"));
            store.DeleteFolderIfEmpty("in");
            // "in" is kept because it still holds the folder "sub"; once "sub" is removed, the
            // same call removes "in".
            Assert.True(store.ContainsFolder("in"));
            store.DeleteFolderIfEmpty("in/sub");
            store.DeleteFolderIfEmpty("in");
            Assert.False(store.ContainsFolder("in"));
        }

        [Fact]
        public void MissingDocument_HasEmptyInfo()
        {
            var info = store.GetDocumentInfo("nothing.job");
            Assert.Equal(0, info.Size);
            // A missing document reports size 0 and file time 0 instead of throwing.
            Assert.Equal(DateTime.FromFileTimeUtc(0), info.LastModified);
        }

        [Fact]
        public async Task PathsLeavingTheRoot_AreRefused()
        {
            Assert.Throws<SecurityException>(() => store.Open("../outside.job"));
            // The path is resolved before it is checked, so climbing above the root through a
            // subfolder is refused too.
            Assert.Throws<SecurityException>(() => store.ListDocuments("a/../../.."));
            await Assert.ThrowsAsync<SecurityException>(() => store.Delete("../outside.job"));
            // This file system tells case apart: ../store is a sibling folder of Store.
            var upperCaseStore = new FileDocumentStore(Path.Combine(root, "Store"), 4096);
            Assert.True(upperCaseStore.Initialize());
            // On a case-sensitive file system, "../store" resolves to a folder beside "Store" that
            // differs only in case, so the root check has to compare case exactly.
            Assert.Throws<SecurityException>(() => upperCaseStore.Create("../store/x.job"));
        }

        [Fact]
        public async Task OpenStream_HoldsBackMoveAndDeleteUntilClosed()
        {
            Write("a.job", "a");
            var reading = store.Open("a.job");
            // Move runs while the reading stream is still open, and 200 ms later it has not
            // finished; it completes, returning true, only after the stream is disposed.
            var move = store.Move("a.job", "b.job");
            await Task.Delay(200);
            Assert.False(move.IsCompleted);
            reading.Dispose();
            Assert.True(await move);
            Assert.True(store.Contains("b.job"));

            var reading2 = store.Open("b.job");
            // Delete is held back by an open stream in the same way until that stream is disposed.
            var delete = store.Delete("b.job");
            await Task.Delay(200);
            Assert.False(delete.IsCompleted);
            reading2.Dispose();
            Assert.True(await delete);
            Assert.False(store.Contains("b.job"));
        }
    }
}
