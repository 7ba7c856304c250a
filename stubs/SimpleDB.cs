// Stand-in for the AWSSDK.SimpleDB package, which no package registry here serves. It holds
// only the types and members that the two ManagedBridge parts call. Items are kept in memory
// and shared by every client in the process, as one SimpleDB server would hold them; keys and
// region are taken and not checked.
using System;
using System.Collections.Generic;
using Amazon.Runtime;
using Amazon.SimpleDB.Model;

namespace Amazon.SimpleDB
{
    public interface IAmazonSimpleDB : IDisposable
    {
        GetAttributesResponse GetAttributes(GetAttributesRequest request);
        void PutAttributes(PutAttributesRequest request);
        DeleteAttributesResponse DeleteAttributes(DeleteAttributesRequest request);
    }

    public class AmazonSimpleDBClient : IAmazonSimpleDB
    {
        // domain and item name -> the item's attributes, in the order written
        static readonly Dictionary<Tuple<String, String>, List<Model.Attribute>> Items = new Dictionary<Tuple<String, String>, List<Model.Attribute>>();

        public AmazonSimpleDBClient(String awsAccessKeyId, String awsSecretAccessKey, RegionEndpoint region)
        {
        }

        public GetAttributesResponse GetAttributes(GetAttributesRequest request)
        {
            var response = new GetAttributesResponse();
            lock (Items)
            {
                List<Model.Attribute> item;
                if (Items.TryGetValue(Tuple.Create(request.DomainName, request.ItemName), out item))
                {
                    response.GetAttributesResult.Attributes.AddRange(item);
                }
            }
            return response;
        }

        /// <summary>
        /// A put without an item name fails, as the service's MissingParameter does. An Expected
        /// condition with Exists false fails the whole put when the item already has that
        /// attribute. A name/value pair the item already holds is kept once.
        /// </summary>
        public void PutAttributes(PutAttributesRequest request)
        {
            if (request.ItemName == null)
            {
                throw new AmazonServiceException("The request must contain the parameter ItemName");
            }
            var key = Tuple.Create(request.DomainName, request.ItemName);
            lock (Items)
            {
                List<Model.Attribute> item;
                if (!Items.TryGetValue(key, out item))
                {
                    item = new List<Model.Attribute>();
                }
                if (request.Expected != null && !request.Expected.Exists && item.Exists(a => a.Name == request.Expected.Name))
                {
                    throw new AmazonServiceException("Conditional check failed. Attribute (" + request.Expected.Name + ") value exists");
                }
                foreach (var attribute in request.Attributes)
                {
                    if (attribute.Replace)
                    {
                        item.RemoveAll(a => a.Name == attribute.Name);
                    }
                    if (!item.Exists(a => a.Name == attribute.Name && a.Value == attribute.Value))
                    {
                        item.Add(new Model.Attribute { Name = attribute.Name, Value = attribute.Value });
                    }
                }
                Items[key] = item;
            }
        }

        public DeleteAttributesResponse DeleteAttributes(DeleteAttributesRequest request)
        {
            lock (Items)
            {
                Items.Remove(Tuple.Create(request.DomainName, request.ItemName));
            }
            return new DeleteAttributesResponse();
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.SimpleDB.Model
{
    public class Attribute
    {
        public String Name { get; set; }
        public String Value { get; set; }
    }

    public class ReplaceableAttribute
    {
        public ReplaceableAttribute()
        {
        }

        public ReplaceableAttribute(String name, String value, Boolean replace)
        {
            Name = name;
            Value = value;
            Replace = replace;
        }

        public String Name { get; set; }
        public String Value { get; set; }
        public Boolean Replace { get; set; }
    }

    public class UpdateCondition
    {
        public String Name { get; set; }
        public Boolean Exists { get; set; }
    }

    public class GetAttributesRequest
    {
        public String DomainName { get; set; }
        public String ItemName { get; set; }
        public Boolean ConsistentRead { get; set; }
    }

    public class GetAttributesResult
    {
        public List<Attribute> Attributes { get; } = new List<Attribute>();
    }

    public class GetAttributesResponse
    {
        public GetAttributesResult GetAttributesResult { get; } = new GetAttributesResult();
        public List<Attribute> Attributes { get { return GetAttributesResult.Attributes; } }
    }

    public class PutAttributesRequest
    {
        public String DomainName { get; set; }
        public String ItemName { get; set; }
        public List<ReplaceableAttribute> Attributes { get; set; } = new List<ReplaceableAttribute>();
        public UpdateCondition Expected { get; set; }
    }

    public class DeleteAttributesRequest
    {
        public String DomainName { get; set; }
        public String ItemName { get; set; }
    }

    public class DeleteAttributesResponse
    {
    }
}
