/*
 * Declares the part of the organization service's data contracts that the client sends and
 * receives, for the DataContractSerializer that WCF uses. The assembly-level ContractNamespace
 * gives every contract in this CLR namespace the service's contracts XML namespace, so element
 * names match what the service reads and writes. Entities hold their attributes as key/value
 * pairs, and a QueryExpression names an entity type and filters it with conditions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

[assembly: ContractNamespace("http://schemas.microsoft.com/xrm/2011/Contracts", ClrNamespace = "SilverlightCRMHelper.Model")]

namespace SilverlightCRMHelper.Model
{
    // The data contracts of the CRM 2011 organization service that the page uses, with the members that it uses.

    [DataContract]
    [KnownType(typeof(OptionSetValue))]
    public class Entity
    {
        [DataMember]
        public AttributeCollection Attributes { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        /// <summary>
        /// Finds the value with First, which throws InvalidOperationException when no pair has that
        /// key, so the attribute must be present.
        /// </summary>
        public object this[string attributeName]
        {
            get { return Attributes.First(attribute => attribute.Key == attributeName).Value; }
        }
    }

    /// <summary>
    /// ItemName gives each pair the element name that the service uses for it.
    /// </summary>
    [CollectionDataContract(ItemName = "KeyValuePairOfstringanyType")]
    public class AttributeCollection : ObservableCollection<KeyValuePair<string, object>>
    {
    }

    public class EntityCollection
    {
        public ObservableCollection<Entity> Entities { get; set; }
    }

    public class OptionSetValue
    {
        public int Value { get; set; }
    }

    [KnownType(typeof(QueryExpression))]
    public abstract class QueryBase
    {
    }

    public class QueryExpression : QueryBase
    {
        public ColumnSet ColumnSet { get; set; }
        public FilterExpression Criteria { get; set; }
        public string EntityName { get; set; }
    }

    public class ColumnSet
    {
        public bool AllColumns { get; set; }
    }

    public class FilterExpression
    {
        public ObservableCollection<ConditionExpression> Conditions { get; set; }
    }

    public class ConditionExpression
    {
        public string AttributeName { get; set; }
        public ConditionOperator Operator { get; set; }
        public ObservableCollection<object> Values { get; set; }
    }

    public enum ConditionOperator
    {
        Equal
    }
}
