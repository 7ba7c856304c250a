/*
 * Exposes S3, SimpleDB and Amazon SES to native callers that pass NUL-terminated wide-character
 * strings. Connect builds the clients from a key pair, and the S3 and SimpleDB calls need the
 * client that Connect created for them. Every public operation first clears mLastError, runs
 * inside try/catch and stores any exception there instead of throwing, so a caller checks HasError
 * after each call. String results are copied into caller-owned buffers of 256 wide chars through
 * native copies that mMarshalContext keeps until Dispose. The expected order is constructor,
 * Connect, any operations, then Dispose.
 */
using System;
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using System.IO;

using msclr.interop;

public partial class ManagedBridge : IDisposable
{
    /// <summary>
    /// Stays null unless Connect is given a bucket; while it is null, CheckS3 makes every S3
    /// operation fail into mLastError.
    /// </summary>
    IAmazonS3 mS3Client;
    String mS3Bucket;
    
    
    /// <summary>
    /// Stays null unless Connect is given a domain; CheckSDB guards the SimpleDB calls that use it.
    /// </summary>
    IAmazonSimpleDB mSDBClient;
    String mSDBDomain;
    /// <summary>
    /// Created at the end of Connect whether or not a bucket or domain was given, as long as
    /// nothing before it threw.
    /// </summary>
    AmazonSimpleEmailServiceClient mSimpleEmailClient;
    
    /// <summary>
    /// Owns every native string made by to_native, which keeps that memory alive until ShutDown
    /// disposes the context.
    /// </summary>
    marshal_context mMarshalContext;
    
    /// <summary>
    /// Holds the exception from the most recent public call, or null if it succeeded; the next
    /// public call overwrites it.
    /// </summary>
    Exception mLastError;


    public ManagedBridge()
    {
                
        mS3Client = null;
        mSDBClient = null;
        mSimpleEmailClient = null;
        mMarshalContext = new marshal_context();
        mS3Bucket = null;
        mSDBDomain = null;
        mLastError = null;
    }
    
    /// <summary>
    /// Disposes the marshal context first, freeing every native copy made by to_native, then
    /// whichever clients Connect created.
    /// </summary>
    void ShutDown()
    {
        if (mMarshalContext != null)
        {
            mMarshalContext.Dispose();
        }
        if (mS3Client != null)
        {
            mS3Client.Dispose();
        }
        if (mSDBClient != null)
        {
            mSDBClient.Dispose();
        }
        if (mSimpleEmailClient != null)
        {
            mSimpleEmailClient.Dispose();
        }
    }
    

    /// <summary>
    /// Both keys go to each client, and every client uses the US East 1 region. A null bucket or
    /// domain skips that service, so its later calls fail through CheckS3 or CheckSDB.
    /// </summary>
    public unsafe void Connect(char* pszwPublicKey, char* pszwPrivateKey, char* pszwS3Bucket, char* pszwSDBDomain)
    {
        mLastError = null;
        
        try
        {
            if (pszwS3Bucket != null)
            {
                mS3Client = new AmazonS3Client(to_managed(pszwPublicKey), to_managed(pszwPrivateKey), RegionEndpoint.USEast1);
                mS3Bucket = to_managed(pszwS3Bucket);
            }    
            
            if (pszwSDBDomain != null)
            {                
                mSDBClient = new Amazon.SimpleDB.AmazonSimpleDBClient(to_managed(pszwPublicKey), to_managed(pszwPrivateKey), RegionEndpoint.USEast1);
                mSDBDomain = to_managed(pszwSDBDomain);
            }    

            mSimpleEmailClient = new AmazonSimpleEmailServiceClient(to_managed(pszwPublicKey), to_managed(pszwPrivateKey), RegionEndpoint.USEast1);
        }
        catch (Exception e)
        {
            // A throw stops the remaining client creation, but clients created before it stay
            // assigned.
            mLastError = e;
        }
    }


    /// <summary>
    /// Uploads the local file at the given path under the key. When the upload succeeds and an
    /// output buffer is given, it then fills that buffer with the object's modification date.
    /// </summary>
    public unsafe void S3PutObject(char* pszwObjectKey, char* pszwObjectPath, char* pszwModDateOut)
    {
        mLastError = null;
        
        try
        {
            CheckS3();
            
            var request = new PutObjectRequest();
            request.BucketName = mS3Bucket;
            request.FilePath = to_managed(pszwObjectPath);
            request.Key = to_managed(pszwObjectKey);
            PutObjectResponse response = null;
            try
            {
                response = mS3Client.PutObject(request);
            }
            finally
            {
                // The pattern test is false when PutObject threw and response is still null, so
                // the finally block only disposes a real response.
                if (response is IDisposable)
                {
                    (response as IDisposable).Dispose();
                }            
            }                
        }
        catch (Exception e)
        {
            mLastError = e;
        }
        
        if (mLastError == null && pszwModDateOut != null)
        {
            // S3GetObjectModDate clears and may set mLastError again, so a failed date lookup is
            // reported even though the upload succeeded.
            S3GetObjectModDate(pszwObjectKey, pszwModDateOut);
        }
    }



    public unsafe void S3DeleteObject(char* pszwObjectKey)
    {
        mLastError = null;
        
        try
        {
            CheckS3();
            
            var request = new DeleteObjectRequest();
            request.BucketName = mS3Bucket;
            request.Key = to_managed(pszwObjectKey);
            mS3Client.DeleteObject(request);
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }



    /// <summary>
    /// Downloads the object into the local file at the given path.
    /// </summary>
    public unsafe void S3GetObject(char* pszwObjectKey, char* pszwObjectPath)
    {
        mLastError = null;
        
        try
        {
            CheckS3();
        
            var request = new GetObjectRequest();
            request.BucketName = mS3Bucket;
            request.Key = to_managed(pszwObjectKey);
            GetObjectResponse response = null;
            try
            {
                response = mS3Client.GetObject(request);
                var pszwObjectPathManaged = to_managed(pszwObjectPath);
                // The existing file is removed only after GetObject has returned, so a failed
                // request leaves it in place; a failure while writing can still leave it deleted.
                if (File.Exists(pszwObjectPathManaged)) { File.Delete(pszwObjectPathManaged); }
                response.WriteResponseStreamToFile(pszwObjectPathManaged);
            }
            finally
            {
                if (response is IDisposable)
                {
                    (response as IDisposable).Dispose();
                }            
            }                
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }



    /// <summary>
    /// Reads only the object's metadata. With a null output buffer, only the success or failure of
    /// the request matters, and S3DoesObjectExist relies on that.
    /// </summary>
    public unsafe void S3GetObjectModDate(char* pszwObjectKey, char* pszwModDateOut)
    {
        mLastError = null;
        
        try
        {
            CheckS3();
            
            var request = new GetObjectMetadataRequest();
            request.BucketName = mS3Bucket;
            request.Key = to_managed(pszwObjectKey);
            GetObjectMetadataResponse response = null;

            try
            {
                response = mS3Client.GetObjectMetadata(request);
                // The format gives the full month name, a two-digit day, a four-digit year and a
                // 12-hour time with an AM/PM designator, in local time. The buffer must hold 256
                // wide chars; wcscpy_s empties it if the text would not fit.
                if (pszwModDateOut != null) { Module1.wcscpy_s(pszwModDateOut, 256u, to_native(response.LastModified.ToLocalTime().ToString("MMMM dd, yyyy hh:mm tt")));  }            
            }
            finally
            {
                if (response is IDisposable)
                {
                    (response as IDisposable).Dispose();
                }            
            }                
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }



    /// <summary>
    /// Returns 1 when the metadata lookup succeeds. It returns 0 with mLastError cleared when the
    /// object is absent, and 0 with the error kept for any other failure, so HasError tells
    /// "absent" apart from "failed".
    /// </summary>
    public unsafe int S3DoesObjectExist(char* pszwObjectKey)
    {
        mLastError = null;

        try
        {
            CheckS3();

            S3GetObjectModDate(pszwObjectKey, null);           
            
            if (mLastError != null)
            {
                // A FileNotFoundException or an S3 error with HTTP 404 counts as absent rather
                // than as a failure.
                if (mLastError is FileNotFoundException) {  mLastError = null; }
                var amazonS3Exception = mLastError as AmazonS3Exception;
                if (amazonS3Exception != null) {
                    if (amazonS3Exception.StatusCode == System.Net.HttpStatusCode.NotFound) { mLastError = null; }
                }
                return 0;
            }
            
            return 1;
        }
        catch (Exception e)
        {
            mLastError = e;
            return 0;
        }
    }



    /// <summary>
    /// Removing every attribute of an item deletes the item in SimpleDB, which is how rename
    /// removes the old name.
    /// </summary>
    public unsafe void SDBDeleteItem(char* pszwItemName)
    {
        mLastError = null;
                
        try
        {
            var request = new DeleteAttributesRequest();
            request.DomainName = mSDBDomain;
            request.ItemName = to_managed(pszwItemName);
            mSDBClient.DeleteAttributes(request);
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }


    /// <summary>
    /// Rename is copy-then-delete: read with ConsistentRead, write the attributes under the new
    /// name, then delete the old item. A failed write leaves the old item as it was. An item with
    /// no attributes is left as is with no error.
    /// </summary>
    public unsafe void SDBRenameItem(char* pszwOrigItemName, char* pszwNewItemName)
    {
        mLastError = null;

        try
        {
            CheckSDB();

            var getAttributesRequest = new GetAttributesRequest();
            getAttributesRequest.DomainName = mSDBDomain;
            getAttributesRequest.ItemName = to_managed(pszwOrigItemName);
            getAttributesRequest.ConsistentRead = true;

            var getAttributesResponse = mSDBClient.GetAttributes(getAttributesRequest);

            if (getAttributesResponse.Attributes.Count > 0)
            { 
                var putAttributesRequest = new PutAttributesRequest();
                putAttributesRequest.DomainName = mSDBDomain;
                putAttributesRequest.ItemName = to_managed(pszwNewItemName);

                var refreshedAttributes = new List<ReplaceableAttribute>();

                // SimpleDB returns each value of a multi-valued attribute as its own entry, so the
                // loop copies every value under the same name.
                for (int iAttr = 0; iAttr < getAttributesResponse.Attributes.Count; iAttr++)
                {
                    var replaceableAttribute = new ReplaceableAttribute();
                    replaceableAttribute.Name = getAttributesResponse.Attributes[iAttr].Name;
                    replaceableAttribute.Value = getAttributesResponse.Attributes[iAttr].Value;
                    refreshedAttributes.Add(replaceableAttribute);
                }

                putAttributesRequest.Attributes = refreshedAttributes;

                // The put throws on a failure, so the old item is deleted only once its copy is
                // written, and a rename to the same name deletes nothing. SDBDeleteItem records its
                // own failure in mLastError.
                mSDBClient.PutAttributes(putAttributesRequest);
                if (putAttributesRequest.ItemName != getAttributesRequest.ItemName) { SDBDeleteItem(pszwOrigItemName); }
            }
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }



    /// <summary>
    /// ppAttrs holds iAttr name/value pairs laid out flat, with the name at 2k and the value at
    /// 2k+1. Each pair is written by its own PutAttributes call with replace set to true.
    /// </summary>
    public unsafe void SDBCreateItem(char* pszwItemName, Int32 iAttr, Char** ppAttrs, Int32 iNonReplaceAttr)
    {
        mLastError = null;
        
        try
        {
            CheckSDB();

            PutAttributesRequest putAttributesRequest;

            // The loop index steps through name slots. With iAttr = 3 it visits 0, 2 and 4, and a
            // count of zero or less writes nothing.
            for (Int32 iPairAttr = 0; iPairAttr < iAttr * 2; iPairAttr += 2)
            {
                // iNonReplaceAttr is compared with the name slot, not the pair number. For
                // example, a value of 2 makes the second pair conditional, and the pair before it
                // has already been written if that conditional put fails.
                if (iPairAttr == iNonReplaceAttr)
                {
                    putAttributesRequest = new PutAttributesRequest();
                    putAttributesRequest.DomainName = mSDBDomain;
                    putAttributesRequest.ItemName = to_managed(pszwItemName);

                    var updateCondition = new UpdateCondition();
                    updateCondition.Name = to_managed(ppAttrs[iPairAttr]);
                    // The conditional put succeeds only if the item does not already have an
                    // attribute with this name.
                    updateCondition.Exists = false;
                    
                    // This will work or put will fail
                    putAttributesRequest.Expected = updateCondition;        
                }
                else
                {
                    putAttributesRequest = new PutAttributesRequest();
                    putAttributesRequest.DomainName = mSDBDomain;
                    putAttributesRequest.ItemName = to_managed(pszwItemName);            
                }

                // Replace set to true overwrites any existing values under this name instead of
                // adding another value.
                putAttributesRequest.Attributes.Add(new ReplaceableAttribute(to_managed(ppAttrs[iPairAttr]), to_managed(ppAttrs[iPairAttr + 1]), true));
                
                mSDBClient.PutAttributes(putAttributesRequest);
            }
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }


    /// <summary>
    /// Uses the same flat pair layout as SDBCreateItem, with one unconditional PutAttributes per
    /// pair. A failure stops the loop, and the earlier pairs stay written.
    /// </summary>
    public unsafe void SDBUpdateItem(char* pszwItemName, Int32 iAttr, Char** ppAttrs)
    {
        mLastError = null;
        
        try
        {
            CheckSDB();

            PutAttributesRequest putAttributesRequest;

            for (Int32 iPairAttr = 0; iPairAttr < iAttr * 2; iPairAttr += 2)
            {
                putAttributesRequest = new PutAttributesRequest();
                putAttributesRequest.DomainName = mSDBDomain;
                putAttributesRequest.ItemName = to_managed(pszwItemName);            

                putAttributesRequest.Attributes.Add(new ReplaceableAttribute(to_managed(ppAttrs[iPairAttr]), to_managed(ppAttrs[iPairAttr + 1]), true));
                
                mSDBClient.PutAttributes(putAttributesRequest);
            }
        }
        catch (Exception e)
        {
            mLastError = e;
        }
    }


    /// <summary>
    /// The caller must supply at least two buffers of 256 wide chars per attribute in ppAttrs,
    /// which is 128 buffers for the 64-attribute limit.
    /// </summary>
    public unsafe void SDBGetItem(char* pszwItemName, Int32 * piAttr, Char** ppAttrs)
    {              
        mLastError = null;
        
        try
        {
            CheckSDB();
            
            var request = new GetAttributesRequest();
            request.DomainName = mSDBDomain;
            request.ItemName = to_managed(pszwItemName);
            // A consistent read returns the latest written values, not a possibly stale replica.
            request.ConsistentRead = true;
            var response = mSDBClient.GetAttributes(request);
            var getAttributesResult = response.GetAttributesResult;

            *piAttr = getAttributesResult.Attributes.Count;

            // The count has already been written through piAttr, so after this error the caller
            // still sees how many attributes the item has.
            if (getAttributesResult.Attributes.Count > 64)
            {
                throw new Exception("Too many attributes detected in SDBGetItem()");
            }
            
            if (getAttributesResult.Attributes.Count > 0)
            {                
                for (Int32 iAttr = 0; iAttr < getAttributesResult.Attributes.Count; iAttr++)
                {
                    var attribute = getAttributesResult.Attributes[iAttr]; String attributeName = attribute.Name; String attributeValue = attribute.Value;
                    
                    // 2 * iAttr = Name, 2 * iAttr + 1 = Value
                    if (attributeName.Length > 255) {  throw new Exception("Atribute name too large in SDBGetItem()"); }                    
                    // The length checks allow at most 255 chars, which with the NUL terminator
                    // fills the 256-char buffer exactly.
                    Module1.wcscpy_s(ppAttrs[iAttr * 2], 256u, to_native(attributeName));
                    
                    if (attributeValue.Length > 255) {  throw new Exception("Atribute value too large in SDBGetItem()");  }
                    Module1.wcscpy_s(ppAttrs[iAttr * 2 + 1], 256u, to_native(attributeValue));
                }                
            }
        }
        catch (Exception e)
        {
            mLastError = e;
        }        
    }


    /// <summary>
    /// An item counts as existing when a consistent read returns at least one attribute. Errors
    /// return 0 and keep mLastError set, so only HasError separates a failure from "absent".
    /// </summary>
    public unsafe int SDBDoesItemExist(char* pszwItemName)
    {
        mLastError = null;
            
        try
        {
            CheckSDB();

            var request = new GetAttributesRequest();
            request.DomainName = mSDBDomain;
            request.ItemName = to_managed(pszwItemName);
            request.ConsistentRead = true;
            var response = mSDBClient.GetAttributes(request);
            var getAttributesResult = response.GetAttributesResult;
                        
            if (getAttributesResult.Attributes.Count == 0)
            {
                return 0;
            }
            
            return 1;            
        }
        catch (Exception e)
        {
            mLastError = e;
            return 0;
        }        
    }



    /// <summary>
    /// Sends a message to a single recipient from a fixed sender address.
    /// </summary>
    public unsafe void EmailSyncIDToUser(char* userEmail, char* syncID, char* body, char*subject)
    {
        mLastError = null;
        
        try
        {
            var toAddresses = new List<String>();
            toAddresses.Add(to_managed(userEmail));
            var destination = new Destination();
            destination.ToAddresses = toAddresses;
            var content = new Content(to_managed(subject));
            String bodyString = to_managed(body);
            // Every occurrence of the literal [syncID] placeholder in the body is replaced by the
            // given ID. A null body pointer gives a null string, so the Replace call throws and
            // the exception lands in mLastError.
            bodyString = bodyString.Replace("[syncID]", to_managed(syncID));
            var message = new Message(content, new Body(new Content(bodyString)));
            var request = new SendEmailRequest();
            request.Source = "do-not-reply@mailer.example";
            request.Destination = destination;
            request.Message = message;
            mSimpleEmailClient.SendEmail(request);
        }
        catch (Exception e)
        {
            mLastError = e;
        }        
    }


    /// <summary>
    /// Returns 1 if the most recent public call failed and 0 if it succeeded; the next call clears
    /// the result, so check it right after each call.
    /// </summary>
    public Int32  HasError()
    {
        return (mLastError == null ? 0 : 1); 
    }



    Boolean IsFileNotFoundException(Exception exception)
    {
        return (exception is FileNotFoundException);
    }
    
    Boolean IsAmazonS3Exception(Exception exception)
    {
        return (exception is AmazonS3Exception);
    }
        
        
    
    void StoreLastError(Exception exception)
    {
        mLastError = exception;
    }
    
    
    void ClearLastError()
    {
        mLastError = null;
    }
    
    
    /// <summary>
    /// Throws a plain Exception, which the calling operation's catch block stores in mLastError.
    /// </summary>
    void CheckS3()
    {
        if (mS3Client == null)
        {
            throw new Exception("S3 Client is null - check initialization code!");
        }
    }
    
        
    void CheckSDB()
    {
        if (mSDBClient == null)
        {
            throw new Exception("SDB Client is null - check initialization code!");
        }
    }
    
    
                
    unsafe String to_managed(char* pwsz_native)
    {
        // Reads up to the NUL terminator; a null pointer maps to a null string instead of
        // throwing.
        return pwsz_native == null ? null : new String(pwsz_native);
    }    


    /// <summary>
    /// The native copy is owned by mMarshalContext and freed when it is disposed.
    /// </summary>
    unsafe char* to_native(String s)
    {
        char* ptr = null;
        // The holder allocates the copy and writes its address into ptr, and the context keeps the
        // holder. As a result the copy is freed only when the bridge is disposed, not when the
        // call returns, and each call adds one more copy.
        mMarshalContext._clean_up_list.AddLast(new UnicodeStringHolder(&ptr, s));
        return ptr;
    }


    /// <summary>
    /// Only the disposing path releases anything, since no finalizer is declared here.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
        if (disposing)
        {
            ShutDown();
        }
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
