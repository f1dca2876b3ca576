// Stand-in for the CRM 2011 organization SOAP service (<organization>/XRMServices/2011/Organization.svc/web), which can't
// be had here: Create, Update and RetrieveMultiple over the page's own contract types, on entities kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using SilverlightCRMHelper.Model;

namespace Stubs
{
    public class CrmServer
    {
        private const string Services = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        private const string Actions = Services + "/IOrganizationService/";
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly HttpListener _listener = new HttpListener();

        public CrmServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Entities = new List<Entity>();
        }

        public List<Entity> Entities { get; private set; }

        public void Add(string logicalName, params (string Name, object Value)[] attributes)
        {
            AttributeCollection collection = new AttributeCollection();
            foreach ((string Name, object Value) attribute in attributes)
                collection.Add(new KeyValuePair<string, object>(attribute.Name, attribute.Value));
            lock (Entities)
                Entities.Add(new Entity { Id = Guid.NewGuid(), LogicalName = logicalName, Attributes = collection });
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() => { while (true) Answer(_listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            string operation = null;
            object result = null;
            Exception fault = null;
            try
            {
                string action = context.Request.Headers["SOAPAction"].Trim('"');
                if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/XRMServices/2011/Organization.svc/web")
                    || !action.StartsWith(Actions))
                    throw new InvalidOperationException("Not an organization service request: " + action);
                operation = action.Substring(Actions.Length);
                XmlReader parameter = XDocument.Load(context.Request.InputStream).Descendants(XName.Get(operation, Services)).Elements().First().CreateReader();
                lock (Entities)
                    result = Perform(operation, parameter);
            }
            catch (Exception ex)
            {
                fault = ex;
            }

            context.Response.StatusCode = fault == null ? 200 : 500;
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream))
            {
                writer.WriteStartElement("s", "Envelope", Soap);
                writer.WriteStartElement("Body", Soap);
                if (fault != null)
                {
                    writer.WriteStartElement("Fault", Soap);
                    writer.WriteElementString("faultcode", "s:Client");
                    writer.WriteElementString("faultstring", fault.Message);
                }
                else
                {
                    writer.WriteStartElement(operation + "Response", Services);
                    if (result != null)
                        new DataContractSerializer(result.GetType(), operation + "Result", Services).WriteObject(writer, result);
                }
            }
            context.Response.Close();
        }

        private object Perform(string operation, XmlReader parameter)
        {
            switch (operation)
            {
                case "Create":
                    Entity created = Read<Entity>(parameter);
                    // Always gives the record a new Id and ignores any Id that the request
                    // carries, whereas the real service keeps an Id that the caller supplies.
                    created.Id = Guid.NewGuid();
                    Entities.Add(created);
                    return created.Id;
                case "Update":
                    Entity changes = Read<Entity>(parameter);
                    Entity stored = Entities.Single(entity => entity.Id == changes.Id);
                    foreach (KeyValuePair<string, object> attribute in changes.Attributes)
                    {
                        stored.Attributes.Remove(stored.Attributes.FirstOrDefault(old => old.Key == attribute.Key));
                        stored.Attributes.Add(attribute);
                    }
                    return null;
                case "RetrieveMultiple":
                    QueryExpression query = (QueryExpression)Read<QueryBase>(parameter);
                    // Ignores the query's ColumnSet and returns every stored attribute, unlike the
                    // real service, which returns only the requested columns unless AllColumns is
                    // set.
                    return new EntityCollection
                    {
                        Entities = new ObservableCollection<Entity>(Entities.Where(entity => entity.LogicalName == query.EntityName
                            && query.Criteria.Conditions.All(condition => Meets(entity, condition))))
                    };
                default:
                    throw new InvalidOperationException("Unknown operation: " + operation);
            }
        }

        private static T Read<T>(XmlReader parameter)
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(parameter, false);
        }

        // An Equal condition: the entity's attribute holds the condition's value (an OptionSetValue by its Value).
        private static bool Meets(Entity entity, ConditionExpression condition)
        {
            // Only Equal can match here. Any other operator gives false, whereas the real service
            // evaluates its other condition operators.
            return condition.Operator == ConditionOperator.Equal && Equals(Plain(entity.Attributes.FirstOrDefault(attribute => attribute.Key == condition.AttributeName).Value), Plain(condition.Values[0]));
        }

        private static object Plain(object value)
        {
            OptionSetValue option = value as OptionSetValue;
            return option != null ? option.Value : value;
        }
    }
}
