/*
 * Bridges native wide-string callers to the AWS SDK for S3 file storage, SimpleDB item attributes
 * and SES email. Each public method takes raw char pointers, converts them with to_managed, calls
 * a client created by Connect, and copies results back into caller-supplied fixed-size buffers
 * through to_native and wcscpy_s. No exception crosses the boundary: each public method clears
 * mLastError on entry and stores any caught exception there, so a caller must check HasError after
 * each call. Connect must run first, and Dispose frees the clients and every native string handed
 * out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using System.Net;

public partial class ManagedBridge : IDisposable
{
	/// <summary>
	/// Created by Connect only when a bucket name is given; CheckS3 turns a null client into a
	/// stored error.
	/// </summary>
	private IAmazonS3 mS3Client = null;
	private string mS3Bucket = null;

	/// <summary>
	/// Created by Connect only when a domain name is given; CheckSDB guards the methods that call
	/// it.
	/// </summary>
	private IAmazonSimpleDB mSDBClient = null;
	private string mSDBDomain = null;

	/// <summary>
	/// Created by every Connect call that doesn't throw before reaching it, whether or not S3 or
	/// SimpleDB were requested.
	/// </summary>
	private AmazonSimpleEmailServiceClient mSimpleEmailClient = null;

	/// <summary>
	/// Holds every native string produced by to_native; disposing it frees them, so buffers copied
	/// from them must be filled before Shutdown.
	/// </summary>
	private msclr.interop.marshal_context mMarshalContext = new msclr.interop.marshal_context();

	/// <summary>
	/// Reflects only the most recent public call, since each one resets it first; HasError reports
	/// it to native code.
	/// </summary>
	private Exception mLastError = null;
	// Shutdown

	private void Shutdown()
	{
		// The marshal context goes first so the native strings it owns are freed along with the
		// clients.
		if (this.mMarshalContext != null)
		{
			this.mMarshalContext.Dispose();
		}
		if (this.mS3Client != null)
		{
			this.mS3Client.Dispose();
		}
		if (this.mSDBClient != null)
		{
			this.mSDBClient.Dispose();
		}
		if (this.mSimpleEmailClient != null)
		{
			this.mSimpleEmailClient.Dispose();
		}
	}

	#region Connect
	/// <summary>
	/// Null key pointers are converted to null strings and passed to the SDK client constructors.
	/// </summary>
	unsafe public void Connect(
		char* pszwPublicKey,
		char* pszwPrivateKey,
		char* pszwS3Bucket,
		char* pszwSDBDomain)
	{
		this.mLastError = null;

		try
		{
			// Only the services whose name pointer is non-null get a client, so a caller can
			// connect to S3 alone, SimpleDB alone, or both.
			if (pszwS3Bucket != null)
			{
				this.mS3Client = new Amazon.S3.AmazonS3Client(this.to_managed(pszwPublicKey), this.to_managed(pszwPrivateKey), Amazon.RegionEndpoint.USEast1);
				this.mS3Bucket = this.to_managed(pszwS3Bucket);
			}

			if (pszwSDBDomain != null)
			{
				this.mSDBClient = new Amazon.SimpleDB.AmazonSimpleDBClient(this.to_managed(pszwPublicKey), this.to_managed(pszwPrivateKey), Amazon.RegionEndpoint.USEast1);
				this.mSDBDomain = this.to_managed(pszwSDBDomain);
			}

			this.mSimpleEmailClient = new Amazon.SimpleEmail.AmazonSimpleEmailServiceClient(this.to_managed(pszwPublicKey), this.to_managed(pszwPrivateKey), Amazon.RegionEndpoint.USEast1);
		}

		catch (Exception exception)
		{
			// Clients built before the throw stay assigned, so a partial connect leaves some
			// services usable.
			this.mLastError = exception;
		}
	}
	#endregion

	#region Managed S3 Wrapper Methods
	/// <summary>
	/// Uploads the local file at pszwObjectPath under the given key, then optionally writes the
	/// object's new modification date into pszwModDateOut.
	/// </summary>
	unsafe public void S3PutObject(
		char* pszwObjectKey,
		char* pszwObjectPath,
		char* pszwModDateOut)
	{
		this.mLastError = null;

		try
		{
			this.CheckS3();

			Amazon.S3.Model.PutObjectRequest putObjectRequest = new PutObjectRequest();

			putObjectRequest.BucketName = this.mS3Bucket;
			putObjectRequest.FilePath = this.to_managed(pszwObjectPath);
			putObjectRequest.Key = this.to_managed(pszwObjectKey);

			PutObjectResponse response = this.mS3Client.PutObject(putObjectRequest);

			// Disposes the response if it implements IDisposable; nothing else is read from it.
			using (response as IDisposable)
			{
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}

		//
		// If requested, update modification date.
		//

		if ((this.mLastError == null) && (pszwModDateOut != null))
		{
			// S3GetObjectModDate resets mLastError itself, so a failed date lookup after a good
			// upload is reported as this call's error.
			this.S3GetObjectModDate(pszwObjectKey, pszwModDateOut);
		}
	}


	unsafe public void S3DeleteObject(char* pszwObjectKey)
	{
		this.mLastError = null;

		try
		{
			this.CheckS3();

			Amazon.S3.Model.DeleteObjectRequest deleteObjectRequest = new DeleteObjectRequest();

			deleteObjectRequest.BucketName = this.mS3Bucket;
			deleteObjectRequest.Key = this.to_managed(pszwObjectKey);

			this.mS3Client.DeleteObject(deleteObjectRequest);
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}


	/// <summary>
	/// Downloads the object to the local path, replacing any file already there.
	/// </summary>
	unsafe public void S3GetObject(
		char* pszwObjectKey,
		char* pszwObjectPath)
	{
		this.mLastError = null;

		try
		{
			this.CheckS3();

			//
			// Request is for file download
			//

			Amazon.S3.Model.GetObjectRequest getObjectRequest = new Amazon.S3.Model.GetObjectRequest();

			getObjectRequest.BucketName = this.mS3Bucket;
			getObjectRequest.Key = this.to_managed(pszwObjectKey);

			// The request completes before the local file is touched, so a missing object or
			// failed request leaves an existing file in place.
			using (Amazon.S3.Model.GetObjectResponse response = this.mS3Client.GetObject(getObjectRequest))
			{
				string objectPath = this.to_managed(pszwObjectPath);

				//
				// Does the file already exist?  If so, delete it.
				//

				if (System.IO.File.Exists(objectPath))
				{
					// Deleted only after the response arrives; a failure while writing the stream
					// would leave no file at the path.
					System.IO.File.Delete(objectPath);
				}

				response.WriteResponseStreamToFile(objectPath);
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// Reads only the object's metadata, not its content; a null output pointer makes this a pure
	/// existence probe.
	/// </summary>
	unsafe public void S3GetObjectModDate(
		char* pszwObjectKey,
		char* pszwModDateOut)
	{
		this.mLastError = null;

		try
		{
			this.CheckS3();

			//
			// Request metadata for object.
			//

			Amazon.S3.Model.GetObjectMetadataRequest getObjectMetadataRequest = new GetObjectMetadataRequest();

			getObjectMetadataRequest.BucketName = this.mS3Bucket;
			getObjectMetadataRequest.Key = this.to_managed(pszwObjectKey);

			Amazon.S3.Model.GetObjectMetadataResponse response = this.mS3Client.GetObjectMetadata(getObjectMetadataRequest);

			using (response as IDisposable)
			{
				if (pszwModDateOut != null)
				{
					// Converted to local time so the string matches the user's clock.
					DateTime responseLocalLastMod = response.LastModified.ToLocalTime();

					// The output buffer must hold 256 wide chars; the format gives the full month
					// name, two-digit day, four-digit year and 12-hour time with an AM/PM
					// designator.
					Module1.wcscpy_s(
						pszwModDateOut,
						256,
						this.to_native(responseLocalLastMod.ToString("MMMM dd, yyyy hh:mm tt")));
				}
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// Returns 1 when the object exists; returns 0 with HasError 0 when it is absent, or 0 with
	/// HasError 1 for any other failure.
	/// </summary>
	unsafe public int S3DoesObjectExist(char* pszwObjectKey)
	{
		this.mLastError = null;

		try
		{
			this.CheckS3();

			// A null output pointer makes this just a metadata request whose outcome lands in
			// mLastError.
			this.S3GetObjectModDate(pszwObjectKey, null);

			if (this.mLastError != null)
			{
				// Not-found outcomes mean a clean answer of "absent", so their stored errors are
				// cleared before returning 0.
				if (this.IsFileNotFoundException(mLastError))
				{
					this.ClearLastError();
				}

				if (IsObjectNotFoundException(this.mLastError))
				{
					this.ClearLastError();
				}

				return 0;
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
			return 0;
		}

		return 1;
	}
	#endregion

	#region Managed SDB Wrapper Methods
	/// <summary>
	/// Removes every attribute of the item by sending a DeleteAttributes request with no attribute
	/// list.
	/// </summary>
	unsafe public void SDBDeleteItem(char* pszwItemName)
	{
		this.mLastError = null;

		try
		{
			Amazon.SimpleDB.Model.DeleteAttributesRequest sdbRequest = new DeleteAttributesRequest();

			sdbRequest.DomainName = this.mSDBDomain;
			sdbRequest.ItemName = this.to_managed(pszwItemName);
			this.mSDBClient.DeleteAttributes(sdbRequest);
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}


	/// <summary>
	/// Copies all attributes of the original item to a new item name, then deletes the original.
	/// </summary>
	unsafe public void SDBRenameItem(char* pszwOrigItemName, char* pszwNewItemName)
	{
		this.mLastError = null;

		try
		{
			//
			// First get attributes from source item.
			//

			this.CheckSDB();

			Amazon.SimpleDB.Model.GetAttributesRequest getAttributesRequest = new GetAttributesRequest();

			getAttributesRequest.DomainName = this.mSDBDomain;
			getAttributesRequest.ItemName = this.to_managed(pszwOrigItemName);
			// A consistent read makes recent writes to the source item visible before they are
			// copied.
			getAttributesRequest.ConsistentRead = true;

			GetAttributesResponse getAttributesResponse = this.mSDBClient.GetAttributes(getAttributesRequest);

			// A missing or empty source item yields no copy and no error.
			if (getAttributesResponse.GetAttributesResult.Attributes.Count > 0)
			{
				Amazon.SimpleDB.Model.PutAttributesRequest putAttributesRequest = new PutAttributesRequest();

				putAttributesRequest.DomainName = this.mSDBDomain;
				putAttributesRequest.ItemName = this.to_managed(pszwNewItemName);

				List<ReplaceableAttribute> attributeList = new List<ReplaceableAttribute>();

				for (int index = 0; index < getAttributesResponse.GetAttributesResult.Attributes.Count; ++index)
				{
					// Replace is left unset, so the copied values are added to any values the
					// target item already has.
					ReplaceableAttribute newAttribute = new ReplaceableAttribute();

					newAttribute.Name = getAttributesResponse.GetAttributesResult.Attributes[index].Name;
					newAttribute.Value = getAttributesResponse.GetAttributesResult.Attributes[index].Value;
					attributeList.Add(newAttribute);
				}

				putAttributesRequest.Attributes = attributeList;

				//
				// Now write item with new name.  This is clearly not atomic, but SDB 
				// will throw an error if you try to change item name from assigned PutAttributesRequest
				// ItemName.  Bleh.
				//
				// On a failure (is that likely?), this will fataly destroy two connected Document objects at worst.
				// 
				// Simple steps will most likely resolve the problem and minimize data loss.
				//
				// I.  Delete failed item(s) from SDB
				// II. Delete two Document objects from both SDB, S3
				// III.  Resync paired Documents from DropBox 
				//
				// IF DropBox Sync can be resolved, we will not end up with clashing 
				// Documents in SDB.  This is more defense in depth rather than something
				// that we think is likely.
				//

				this.mSDBClient.PutAttributes(putAttributesRequest);

				// PutAttributes throws on a failure, so the old item is deleted only once its copy
				// is written. A rename to the same name deletes nothing. SDBDeleteItem stores its
				// own exception instead of throwing, so a failed delete shows in HasError().
				if (putAttributesRequest.ItemName != getAttributesRequest.ItemName)
				{
					this.SDBDeleteItem(pszwOrigItemName);
				}
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// ppAttrs holds iAttr name/value pairs laid out flat (name at 2*i, value at 2*i+1); each pair
	/// is written by its own PutAttributes request with Replace true.
	/// </summary>
	unsafe public void SDBCreateItem(char* pszwItemName, int iAttr, char** ppAttrs, int iNonReplaceAttr)
	{
		this.mLastError = null;

		try
		{
			this.CheckSDB();

			Amazon.SimpleDB.Model.PutAttributesRequest putAttributesRequest;

			for (int index = 0; index < iAttr * 2; index += 2)
			{
				//
				// If iNonReplaceAttr is equal to current index, we want an UpdateCondition set on the entry.
				//

				if (index == iNonReplaceAttr)
				{
					putAttributesRequest = new PutAttributesRequest();

					putAttributesRequest.DomainName = this.mSDBDomain;
					putAttributesRequest.ItemName = this.to_managed(pszwItemName);

					UpdateCondition expectedCondition = new UpdateCondition();

					expectedCondition.Name = this.to_managed(ppAttrs[index]);
					// Exists false makes SimpleDB accept this put only when the named attribute is
					// not yet on the item, so that pair cannot overwrite an existing value.
					expectedCondition.Exists = false;

					putAttributesRequest.Expected = expectedCondition;
				}

				else
				{
					putAttributesRequest = new PutAttributesRequest();

					putAttributesRequest.DomainName = this.mSDBDomain;
					putAttributesRequest.ItemName = this.to_managed(pszwItemName);
				}

				//
				// Take from the two element ppAttrs array passed in, and shove it into the replace attributes list
				//

				char **ppCurr;
				ppCurr = &(ppAttrs[index]);

				putAttributesRequest.Attributes.Add(
					new Amazon.SimpleDB.Model.ReplaceableAttribute(
						this.to_managed(ppCurr[0]),
						this.to_managed(ppCurr[1]),
						true));

				// Pairs are sent one at a time, so a failure stops the loop with earlier pairs
				// already written.
				this.mSDBClient.PutAttributes(putAttributesRequest);
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// Same flat name/value layout as SDBCreateItem; each pair overwrites the attribute's values in
	/// its own request, so iAttr 3 sends three requests for slots 0, 2 and 4.
	/// </summary>
	unsafe public void SDBUpdateItem(char* pszwItemName, int iAttr, char** ppAttrs)
	{
		this.mLastError = null;

		try
		{
			this.CheckSDB();

			Amazon.SimpleDB.Model.PutAttributesRequest putAttributesRequest;

			for (int index = 0; index < iAttr * 2; index += 2)
			{
				putAttributesRequest = new PutAttributesRequest();

				putAttributesRequest.DomainName = this.mSDBDomain;
				putAttributesRequest.ItemName = this.to_managed(pszwItemName);

				char **ppCurr;
				ppCurr = &(ppAttrs[index]);

				putAttributesRequest.Attributes.Add(
					new Amazon.SimpleDB.Model.ReplaceableAttribute(
						this.to_managed(ppCurr[0]),
						this.to_managed(ppCurr[1]),
						true));

				this.mSDBClient.PutAttributes(putAttributesRequest);
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// Fills ppAttrs with up to 64 name/value pairs, each slot a caller-owned 256-wide-char buffer,
	/// and stores the attribute count in *piAttr.
	/// </summary>
	unsafe public void SDBGetItem(char* pszwItemName, int *piAttr, char** ppAttrs)
	{
		this.mLastError = null;

		try
		{
			this.CheckSDB();

			Amazon.SimpleDB.Model.GetAttributesRequest sdbRequest = new GetAttributesRequest();

			sdbRequest.DomainName = this.mSDBDomain;
			sdbRequest.ItemName = this.to_managed(pszwItemName);
			sdbRequest.ConsistentRead = true;

			GetAttributesResult getAttributesResult = this.mSDBClient.GetAttributes(sdbRequest).GetAttributesResult;

			*piAttr = getAttributesResult.Attributes.Count;

			// *piAttr is already set, so on this error the caller still sees how many attributes
			// the item had.
			if (getAttributesResult.Attributes.Count > 64)
			{
				throw new Exception("Too many attributes detected in SDBGetItem()");
			}

			if (getAttributesResult.Attributes.Count > 0)
			{
				for (int index = 0; index < getAttributesResult.Attributes.Count; ++index)
				{
					Amazon.SimpleDB.Model.Attribute thisAttribute = getAttributesResult.Attributes[index];

					string zAttribute = thisAttribute.Name;
					string zValue = thisAttribute.Value;

					// 255 characters plus the terminator fill the 256-char buffer exactly; longer
					// names stop the copy with earlier pairs already filled.
					if (zAttribute.Length > 255)
					{
						throw new Exception("Atribute name too large in SDBGetItem()");
					}

					char **ppCurr;
					ppCurr = &(ppAttrs[index * 2]);

					Module1.wcscpy_s(
						ppCurr[0],
						256,
						this.to_native(zAttribute));

					// The name of this pair has already been copied when a too-long value stops
					// the loop.
					if (zValue.Length > 255)
					{
						throw new Exception("Atribute value too large in SDBGetItem()");
					}

					Module1.wcscpy_s(
						ppCurr[1],
						256,
						this.to_native(zValue));
				}
			}
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}

	/// <summary>
	/// An item with no attributes counts as absent; an error also returns 0 but leaves HasError
	/// set.
	/// </summary>
	unsafe public int SDBDoesItemExist(char* pszwItemName)
	{
		this.mLastError = null;

		try
		{
			this.CheckSDB();

			Amazon.SimpleDB.Model.GetAttributesRequest sdbRequest = new GetAttributesRequest();

			sdbRequest.DomainName = this.mSDBDomain;
			sdbRequest.ItemName = this.to_managed(pszwItemName);
			sdbRequest.ConsistentRead = true;

			if (this.mSDBClient.GetAttributes(sdbRequest).GetAttributesResult.Attributes.Count == 0)
			{
				return 0;
			}

			return 1;
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
			return 0;
		}
	}
	#endregion

	#region Managed SimpleEmail Wrappers
	/// <summary>
	/// Sends a plain-text email to one recipient with the given subject, after putting the sync ID
	/// into the body template.
	/// </summary>
	unsafe public void EmailSyncIDToUser(char* userEmail, char* syncID, char* body, char* subject)
	{
		this.mLastError = null;

		try
		{
			//
			// Construct an object to contain the recipient address.
			//
			List<String> toAddresses = new List<String>();
			toAddresses.Add(this.to_managed(userEmail));
			Destination destination = new Destination();
			destination.ToAddresses = toAddresses;

			//
			// Create the subject and body of the message.
			// Substitute SyncID into formats from AppString table
			//

			string bodyString;
			bodyString = this.to_managed(body);
			// Every "[syncID]" token is replaced; for example "ID: [syncID]" with syncID "ab12"
			// becomes "ID: ab12", and a body without the token is sent unchanged.
			bodyString = bodyString.Replace("[syncID]", this.to_managed(syncID));

			Amazon.SimpleEmail.Model.Content subj = new Amazon.SimpleEmail.Model.Content(this.to_managed(subject));
			Amazon.SimpleEmail.Model.Content textBody = new Amazon.SimpleEmail.Model.Content(bodyString);
			Amazon.SimpleEmail.Model.Body messageBody = new Amazon.SimpleEmail.Model.Body(textBody);

			//
			// Create a message with the specified subject and body
			//
			Amazon.SimpleEmail.Model.Message message = new Amazon.SimpleEmail.Model.Message(subj, messageBody);

			//
			// Assemble the email.
			// 

			Amazon.SimpleEmail.Model.SendEmailRequest request = new Amazon.SimpleEmail.Model.SendEmailRequest();
			request.Source = "do-not-reply@sender.example";
			request.Destination = destination;
			request.Message = message;

			//
			// Request source is an account verified by SES.
			//
			mSimpleEmailClient.SendEmail(request);
		}

		catch (Exception exception)
		{
			this.mLastError = exception;
		}
	}
	#endregion

	#region Error Handling Methods

	/// <summary>
	/// Returns an int rather than bool so native callers get a plain 0 or 1.
	/// </summary>
	public int HasError()
	{
		return this.mLastError != null ? 1 : 0;
	}

	/// <summary>
	/// Marshalled as a one-byte boolean for native callers.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private bool IsFileNotFoundException(Exception exception)
	{
		return exception is System.IO.FileNotFoundException;
	}

	/// <summary>
	/// Any S3 error with HTTP status 404 counts, regardless of its error code.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private bool IsObjectNotFoundException(Exception exception)
	{
		AmazonS3Exception s3Exception = exception as AmazonS3Exception;

		return (s3Exception != null) && (s3Exception.StatusCode == HttpStatusCode.NotFound);
	}

	private void StoreLastError(Exception exception)
	{
		this.mLastError = exception;
	}

	private void ClearLastError()
	{
		this.mLastError = null;
	}

	#endregion

	#region Internal Helpers
	private void CheckS3()
	{
		if (this.mS3Client == null)
		{
			throw new Exception("S3 Client is null - check initialization code!");
		}
	}

	private void CheckSDB()
	{
		if (this.mSDBClient == null)
		{
			throw new Exception("SDB Client is null - check initialization code!");
		}
	}

	/// <summary>
	/// A null pointer maps to null instead of throwing; otherwise the string is read up to its
	/// terminating null character.
	/// </summary>
	unsafe private string to_managed(Char *pwsz_native)
	{
		if (pwsz_native == null)
		{
			return null;
		}

		else
		{
			return new String(pwsz_native);
		}
	}

	/// <summary>
	/// The native copy belongs to mMarshalContext, which frees it when the bridge is disposed.
	/// </summary>
	unsafe private char* to_native(string managed)
	{
		// The holder writes the allocated buffer address through &native, which is why the pointer
		// starts null and is read only after AddLast.
		char* native = null;
		// Each call appends another holder to the clean-up list, so the list grows with every
		// conversion until the context is disposed.
		this.mMarshalContext._clean_up_list.AddLast(new msclr.interop.UnicodeStringHolder(&native, managed));
		return native;
	}
	#endregion

	#region IDisposable
	/// <summary>
	/// Only the disposing path releases anything; a call with false does nothing.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.Shutdown();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
}
