// Drives every ManagedBridge call as its native caller does: NUL-terminated char* strings,
// char** name/value pairs and output buffers of 256 wide chars, with HasError() after each call.
// Usage: example <file to upload> <e-mail address>
using System;
using System.IO;
using System.Runtime.InteropServices;

static unsafe class Example
{
    static ManagedBridge bridge;

    static char* W(String s)
    {
        return (char*)Marshal.StringToHGlobalUni(s);
    }

    static char* Buffer()
    {
        char* buffer = (char*)Marshal.AllocHGlobal(256 * sizeof(char));
        buffer[0] = '\0';
        return buffer;
    }

    static void Report(String call, Object result = null)
    {
        Console.WriteLine(call + (result == null ? "" : " -> " + result) + "   HasError=" + bridge.HasError());
    }

    static void PrintItem(char* item)
    {
        int count = 0;
        char** buffers = stackalloc char*[128];
        for (int i = 0; i < 128; i++) { buffers[i] = Buffer(); }

        bridge.SDBGetItem(item, &count, buffers);
        String pairs = "";
        for (int i = 0; i < count && i < 64; i++) { pairs += " " + new String(buffers[2 * i]) + "=" + new String(buffers[2 * i + 1]); }
        Report("SDBGetItem", count + " pairs:" + pairs);
    }

    static int Main(String[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: example <file to upload> <e-mail address>");
            return 2;
        }

        bridge = new ManagedBridge();
        bridge.Connect(W("example-public-key"), W("example-private-key"), W("example-bucket"), W("example-domain"));
        Report("Connect");

        // S3: upload, look it up, fetch it beside the original, delete it.
        char* key = W(Path.GetFileName(args[0]));
        char* date = Buffer();
        String copy = args[0] + ".downloaded";

        bridge.S3PutObject(key, W(args[0]), date);
        Report("S3PutObject", "modified " + new String(date));
        Report("S3DoesObjectExist", bridge.S3DoesObjectExist(key));
        bridge.S3GetObjectModDate(key, date);
        Report("S3GetObjectModDate", new String(date));
        bridge.S3GetObject(key, W(copy));
        Report("S3GetObject", File.Exists(copy) ? copy + ", " + new FileInfo(copy).Length + " bytes" : copy + " not written");
        bridge.S3DeleteObject(key);
        Report("S3DeleteObject");
        Report("S3DoesObjectExist", bridge.S3DoesObjectExist(key));

        // SimpleDB: pairs laid out flat, name at 2*i and value at 2*i+1.
        char* item = W("example-item");
        char* renamed = W("example-item-renamed");
        char** pairs = stackalloc char*[6];
        pairs[0] = W("title"); pairs[1] = W("Notes");
        pairs[2] = W("owner"); pairs[3] = W("ann");
        pairs[4] = W("created"); pairs[5] = W("2026-12-13");

        bridge.SDBCreateItem(item, 3, pairs, 4); // "created" is written only if the item lacks it
        Report("SDBCreateItem");
        PrintItem(item);
        pairs[3] = W("bob");
        bridge.SDBUpdateItem(item, 1, pairs + 2);
        Report("SDBUpdateItem");
        PrintItem(item);
        bridge.SDBRenameItem(item, renamed);
        Report("SDBRenameItem");
        Report("SDBDoesItemExist(example-item)", bridge.SDBDoesItemExist(item));
        Report("SDBDoesItemExist(example-item-renamed)", bridge.SDBDoesItemExist(renamed));
        bridge.SDBDeleteItem(renamed);
        Report("SDBDeleteItem");

        // SES: the body's [syncID] is replaced with the sync ID.
        bridge.EmailSyncIDToUser(W(args[1]), W("SYNC-1234"), W("Your sync ID is [syncID]."), W("Your sync ID"));
        Report("EmailSyncIDToUser", "delivered to " + (Environment.GetEnvironmentVariable("SES_PICKUP_DIRECTORY") ?? Path.Combine(Environment.CurrentDirectory, "mail")));

        bridge.Dispose();
        return 0;
    }
}
