/*
 * Runs ManagedBridge through raw native memory, the way its native caller does. W and Strings
 * allocate NUL-terminated wide strings and pointer arrays with Marshal and record every block in
 * mNative, and Dispose frees them once the bridge has been disposed. The static constructor runs
 * once, before any test: it sends mail to a fresh temp folder, starts S3StandIn on a free loopback
 * port and sets AWS_ENDPOINT_URL_S3 to that port. xUnit builds a new instance for each test, so
 * each test gets its own bridge and its own SimpleDB domain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

// Drives ManagedBridge as its native caller does: NUL-terminated char* strings, 256-wide-char
// output buffers and HasError() after each call. Compiled into one test project per part. The
// S3 client is pointed at the S3 stand-in server, started here on a free loopback port.
public unsafe class BridgeTests : IDisposable
{
    static readonly String MailFolder = Path.Combine(Path.GetTempPath(), "bridge-mail-" + Guid.NewGuid().ToString("N"));

    static BridgeTests()
    {
        Environment.SetEnvironmentVariable("SES_PICKUP_DIRECTORY", MailFolder);

        // Port 0 lets the OS pick a free port. The probe is stopped before S3StandIn.Start so that
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        String endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        S3StandIn.Start(endpoint + "/");
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", endpoint);
    }

    readonly List<IntPtr> mNative = new List<IntPtr>();
    readonly List<String> mFiles = new List<String>();
    readonly ManagedBridge mBridge = new ManagedBridge();
    /// <summary>
    /// SimpleDB items are static and shared by every client in the process, so a unique domain
    /// keeps one test's items away from another's.
    /// </summary>
    readonly String mDomain = "domain-" + Guid.NewGuid().ToString("N");

    char* W(String s)
    {
        // Null becomes a null pointer, which lets a test pass a missing argument, such as the new
        // name at 619 or the body at 731.
        if (s == null) { return null; }
        IntPtr p = Marshal.StringToHGlobalUni(s);
        mNative.Add(p);
        return (char*)p;
    }

    char** Strings(params String[] strings)
    {
        // Holds one pointer-sized slot per string. Each slot points to its own W allocation, so
        // Dispose frees both the array and the strings.
        IntPtr p = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
        mNative.Add(p);
        char** pp = (char**)p;
        for (int i = 0; i < strings.Length; i++) { pp[i] = W(strings[i]); }
        return pp;
    }

    // count output buffers of 256 wide chars
    char** Buffers(int count)
    {
        // Each buffer is 255 NULs plus the terminator that StringToHGlobalUni appends, so 256 wide
        // chars. 128 buffers hold 64 name/value pairs.
        return Strings(Enumerable.Repeat(new String('\0', 255), count).ToArray());
    }

    String TempFile(String contents)
    {
        String path = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
        mFiles.Add(path);
        // Null contents give a path with no file behind it, used for the missing-file case at 709.
        if (contents != null) { File.WriteAllText(path, contents); }
        return path;
    }

    void Connect(String bucket, String domain)
    {
        mBridge.Connect(W("public-key"), W("private-key"), W(bucket), W(domain));
        Assert.Equal(0, mBridge.HasError());
    }

    String[] GetItem(String item)
    {
        int count = -1;
        char** buffers = Buffers(128);
        mBridge.SDBGetItem(W(item), &count, buffers);
        Assert.Equal(0, mBridge.HasError());
        // Names sit at 2*i and values at 2*i+1, so a count of 3 yields six strings.
        return Enumerable.Range(0, count * 2).Select(i => new String(buffers[i])).ToArray();
    }

    public void Dispose()
    {
        // The bridge is disposed before the native strings it was handed are freed.
        mBridge.Dispose();
        foreach (IntPtr p in mNative) { Marshal.FreeHGlobal(p); }
        foreach (String path in mFiles) { File.Delete(path); }
    }

    [Fact]
    public void SdbItemIsCreatedReadUpdatedRenamedAndDeleted()
    {
        Connect(null, mDomain);

        // The item is new, so the pair at flat index 2 meets its condition, and all three pairs
        // are stored in order.
        mBridge.SDBCreateItem(W("doc"), 3, Strings("title", "Notes", "owner", "ann", "size", "12"), 2);
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "owner", "ann", "size", "12" }, GetItem("doc"));

        mBridge.SDBUpdateItem(W("doc"), 1, Strings("owner", "bob"));
        Assert.Equal(0, mBridge.HasError());
        // Replacing "owner" removes its old pair and appends the new one, so "owner" moves to the
        // end.
        Assert.Equal(new[] { "title", "Notes", "size", "12", "owner", "bob" }, GetItem("doc"));

        Assert.Equal(1, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("unknown")));
        Assert.Equal(0, mBridge.HasError());

        mBridge.SDBRenameItem(W("doc"), W("renamed"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(new[] { "title", "Notes", "size", "12", "owner", "bob" }, GetItem("renamed"));

        // A rename whose write fails (no new name) and one to the same name keep the item.
        mBridge.SDBRenameItem(W("renamed"), null);
        // With no new name, the write under the new name fails; the item stays under its old name.
        Assert.Equal(1, mBridge.HasError());
        mBridge.SDBRenameItem(W("renamed"), W("renamed"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "size", "12", "owner", "bob" }, GetItem("renamed"));

        // Renaming an item that does not exist reports no error and creates nothing.
        mBridge.SDBRenameItem(W("unknown"), W("other"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("other")));

        mBridge.SDBDeleteItem(W("renamed"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Empty(GetItem("renamed"));

        // The teardown disposes the bridge again: SDBGetItem's native strings are freed once.
        mBridge.Dispose();
    }

    [Fact]
    public void SdbCreateItemStopsAtAnExistingNonReplaceAttribute()
    {
        Connect(null, mDomain);
        mBridge.SDBCreateItem(W("doc"), 1, Strings("title", "Notes"), -1);

        // Index 2 holds "title", which the item already has. The call reports an error; "owner"
        // was written before that pair and "size" was not.
        mBridge.SDBCreateItem(W("doc"), 3, Strings("owner", "ann", "title", "Other", "size", "12"), 2);

        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "owner", "ann" }, GetItem("doc"));
    }

    [Fact]
    public void SdbGetItemFailsOnValuesAndItemsTooLargeForTheBuffers()
    {
        Connect(null, mDomain);
        int count;
        // A 256-char value plus its terminator does not fit a 256-char buffer.
        mBridge.SDBUpdateItem(W("long"), 1, Strings("text", new String('x', 256)));
        mBridge.SDBGetItem(W("long"), &count, Buffers(128));
        Assert.Equal(1, mBridge.HasError());

        // 65 pairs need 130 buffers, but only 128 are given.
        String[] pairs = Enumerable.Range(0, 65).SelectMany(i => new[] { "name" + i, "value" }).ToArray();
        mBridge.SDBUpdateItem(W("wide"), 65, Strings(pairs));
        Assert.Equal(0, mBridge.HasError());
        mBridge.SDBGetItem(W("wide"), &count, Buffers(128));
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void CallsFailForAServiceThatConnectWasNotGiven()
    {
        // Connect succeeds without a bucket or domain; the calls that follow fail.
        Connect(null, null);

        Assert.Equal(0, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(0, mBridge.S3DoesObjectExist(W("doc")));
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void S3ObjectIsPutFetchedDatedAndDeleted()
    {
        Connect("bucket", null);
        char* key = W("docs/" + Guid.NewGuid().ToString("N") + ".txt");
        char* putDate = Buffers(1)[0];
        char* modDate = Buffers(1)[0];
        // The download file starts with longer text, so the check at 693 also shows that the old
        // content is replaced and not written over in place.
        String download = TempFile("an older and longer file");

        mBridge.S3PutObject(key, W(TempFile("hello s3")), putDate);
        Assert.Equal(0, mBridge.HasError());
        // The date has minute precision in the current culture, hence the window of several
        // minutes.
        DateTime uploaded = DateTime.ParseExact(new String(putDate), "MMMM dd, yyyy hh:mm tt", CultureInfo.CurrentCulture);
        Assert.InRange(uploaded, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));

        Assert.Equal(1, mBridge.S3DoesObjectExist(key));
        mBridge.S3GetObject(key, W(download));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal("hello s3", File.ReadAllText(download));
        mBridge.S3GetObjectModDate(key, modDate);
        Assert.Equal(new String(putDate), new String(modDate));

        mBridge.S3DeleteObject(key);
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.S3DoesObjectExist(key));
        Assert.Equal(0, mBridge.HasError());
    }

    [Fact]
    public void S3CallsFailOnAMissingLocalFileOrKey()
    {
        Connect("bucket", null);
        String local = TempFile("kept");

        // The local file does not exist, and a null date buffer is passed.
        mBridge.S3PutObject(W("docs/missing.txt"), W(TempFile(null)), null);
        Assert.Equal(1, mBridge.HasError());

        mBridge.S3GetObject(W("docs/missing.txt"), W(local));
        Assert.Equal(1, mBridge.HasError());
        Assert.Equal("kept", File.ReadAllText(local));
    }

    [Fact]
    public void EmailSyncIdReachesTheUser()
    {
        Connect(null, null);

        // Both [syncID] markers in the body should be replaced; the one in the subject should stay
        // as written.
        mBridge.EmailSyncIDToUser(W("user@example.com"), W("ID-42"), W("Your ID: [syncID]. Again: [syncID]."), W("Your [syncID] sync"));

        Assert.Equal(0, mBridge.HasError());
        // Single requires exactly one message. In this file, only this test sends mail into
        // MailFolder.
        String message = File.ReadAllText(Directory.GetFiles(MailFolder).Single());
        Assert.Contains("To: user@example.com", message);
        Assert.Contains("Subject: Your [syncID] sync", message);
        Assert.Contains("Your ID: ID-42. Again: ID-42.", message);
        Directory.Delete(MailFolder, true);

        mBridge.EmailSyncIDToUser(W("user@example.com"), W("ID-42"), null, W("subject"));
        Assert.Equal(1, mBridge.HasError());
    }
}
