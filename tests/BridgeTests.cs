using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// Drives ManagedBridge as its native caller does: NUL-terminated char* strings, 256-wide-char
// output buffers and HasError() after each call. Compiled into one test project per part.
public unsafe class BridgeTests : IDisposable
{
    static readonly String MailFolder = Path.Combine(Path.GetTempPath(), "bridge-mail-" + Guid.NewGuid().ToString("N"));

    static BridgeTests()
    {
        Environment.SetEnvironmentVariable("SES_PICKUP_DIRECTORY", MailFolder);
    }

    readonly List<IntPtr> mNative = new List<IntPtr>();
    readonly ManagedBridge mBridge = new ManagedBridge();
    readonly String mDomain = "domain-" + Guid.NewGuid().ToString("N");

    char* W(String s)
    {
        if (s == null) { return null; }
        IntPtr p = Marshal.StringToHGlobalUni(s);
        mNative.Add(p);
        return (char*)p;
    }

    char** Strings(params String[] strings)
    {
        IntPtr p = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
        mNative.Add(p);
        char** pp = (char**)p;
        for (int i = 0; i < strings.Length; i++) { pp[i] = W(strings[i]); }
        return pp;
    }

    // count output buffers of 256 wide chars
    char** Buffers(int count)
    {
        return Strings(Enumerable.Repeat(new String('\0', 255), count).ToArray());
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
        return Enumerable.Range(0, count * 2).Select(i => new String(buffers[i])).ToArray();
    }

    public void Dispose()
    {
        mBridge.Dispose();
        foreach (IntPtr p in mNative) { Marshal.FreeHGlobal(p); }
    }

    [Fact]
    public void SdbItemIsCreatedReadUpdatedRenamedAndDeleted()
    {
        Connect(null, mDomain);

        mBridge.SDBCreateItem(W("doc"), 3, Strings("title", "Notes", "owner", "ann", "size", "12"), 2);
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "owner", "ann", "size", "12" }, GetItem("doc"));

        mBridge.SDBUpdateItem(W("doc"), 1, Strings("owner", "bob"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "size", "12", "owner", "bob" }, GetItem("doc"));

        Assert.Equal(1, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("unknown")));
        Assert.Equal(0, mBridge.HasError());

        mBridge.SDBRenameItem(W("doc"), W("renamed"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(new[] { "title", "Notes", "size", "12", "owner", "bob" }, GetItem("renamed"));

        mBridge.SDBRenameItem(W("unknown"), W("other"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("other")));

        mBridge.SDBDeleteItem(W("renamed"));
        Assert.Equal(0, mBridge.HasError());
        Assert.Empty(GetItem("renamed"));
    }

    [Fact]
    public void SdbCreateItemStopsAtAnExistingNonReplaceAttribute()
    {
        Connect(null, mDomain);
        mBridge.SDBCreateItem(W("doc"), 1, Strings("title", "Notes"), -1);

        mBridge.SDBCreateItem(W("doc"), 3, Strings("owner", "ann", "title", "Other", "size", "12"), 2);

        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(new[] { "title", "Notes", "owner", "ann" }, GetItem("doc"));
    }

    [Fact]
    public void SdbGetItemFailsOnValuesAndItemsTooLargeForTheBuffers()
    {
        Connect(null, mDomain);
        int count;
        mBridge.SDBUpdateItem(W("long"), 1, Strings("text", new String('x', 256)));
        mBridge.SDBGetItem(W("long"), &count, Buffers(128));
        Assert.Equal(1, mBridge.HasError());

        String[] pairs = Enumerable.Range(0, 65).SelectMany(i => new[] { "name" + i, "value" }).ToArray();
        mBridge.SDBUpdateItem(W("wide"), 65, Strings(pairs));
        Assert.Equal(0, mBridge.HasError());
        mBridge.SDBGetItem(W("wide"), &count, Buffers(128));
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void SdbCallsFailWithoutADomain()
    {
        Connect("bucket", null);

        Assert.Equal(0, mBridge.SDBDoesItemExist(W("doc")));
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void EmailSyncIdReachesTheUser()
    {
        Connect(null, null);

        mBridge.EmailSyncIDToUser(W("user@example.com"), W("ID-42"), W("Your ID: [syncID]. Again: [syncID]."), W("Your [syncID] sync"));

        Assert.Equal(0, mBridge.HasError());
        String message = File.ReadAllText(Directory.GetFiles(MailFolder).Single());
        Assert.Contains("To: user@example.com", message);
        Assert.Contains("Subject: Your [syncID] sync", message);
        Assert.Contains("Your ID: ID-42. Again: ID-42.", message);
        Directory.Delete(MailFolder, true);

        mBridge.EmailSyncIDToUser(W("user@example.com"), W("ID-42"), null, W("subject"));
        Assert.Equal(1, mBridge.HasError());
    }
}
