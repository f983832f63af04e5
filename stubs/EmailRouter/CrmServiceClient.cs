// Stand-in for the connection to a CRM organization: Dynamics CRM is a host program and is not
// rebuilt here. The organization's records live in <CRM_DATA>/<organization>.xml (CRM_DATA unset:
// the program's folder); the file is read on every call and written after every change, and
// every answer is computed from those records. Only what the project calls is written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Tools.Email.Providers
{
    public class CrmServiceClient : IOrganizationService
    {
        private static readonly Dictionary<string, int> ObjectTypeCodes =
            new Dictionary<string, int> { { "account", 1 }, { "contact", 2 }, { "lead", 4 } };

        private readonly string path;

        public CrmServiceClient(Uri organizationUri)
        {
            string organization = Uri.UnescapeDataString(organizationUri.AbsolutePath).Trim('/');
            organization = organization.Substring(organization.LastIndexOf('/') + 1);
            string folder = Environment.GetEnvironmentVariable("CRM_DATA");
            if (String.IsNullOrEmpty(folder))
                folder = AppDomain.CurrentDomain.BaseDirectory;
            path = Path.Combine(folder, organization + ".xml");
        }

        #region IOrganizationService

        public Guid Create(Entity entity)
        {
            List<Entity> records = Load();
            Entity record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            // The stub skips any party-list value (an EntityCollection) when it merges the
            // attributes, so Create makes no activityparty records from it. CRM creates activity
            // parties from such a list.
            Merge(record, entity);
            records.Add(record);
            Save(records);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            List<Entity> records = Load();
            return Project(records, Find(records, entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            List<Entity> records = Load();
            Merge(Find(records, entity.LogicalName, entity.Id), entity);
            Save(records);
        }

        public void Delete(string entityName, Guid id)
        {
            List<Entity> records = Load();
            // Only this record is removed. Records that refer to it stay in the file, where CRM
            // applies each relationship's cascade rules.
            records.Remove(Find(records, entityName, id));
            Save(records);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            List<Entity> records = Load();
            QueryByAttribute byAttribute = query as QueryByAttribute;
            if (byAttribute != null)
            {
                return new EntityCollection(records
                    .Where(r => r.LogicalName == byAttribute.EntityName
                        && byAttribute.Attributes.Select((a, i) => Key(Get(r, a)) == Key(byAttribute.Values[i])).All(b => b))
                    .Select(r => Project(records, r, byAttribute.ColumnSet)).ToList()) { EntityName = byAttribute.EntityName };
            }

            FetchExpression fetch = query as FetchExpression;
            // Any query other than QueryByAttribute or FetchExpression throws
            // NotSupportedException here, QueryExpression included. The real service also answers
            // QueryExpression.
            if (fetch == null)
                throw new NotSupportedException(query.GetType().Name);
            EntityCollection result = new EntityCollection();
            foreach (Row row in Fetch(records, fetch.Query))
            {
                Entity entity = new Entity(row.Record.LogicalName, row.Record.Id);
                foreach (KeyValuePair<string, object> value in row.Values)
                    entity[value.Key] = value.Value;
                result.Entities.Add(entity);
                result.EntityName = entity.LogicalName;
            }
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request.RequestName == "Update")
            {
                Update((Entity)request["Target"]);
                return new UpdateResponse();
            }

            List<Entity> records = Load();
            OrganizationResponse response;
            switch (request.RequestName)
            {
                case "WhoAmI":
                    response = new WhoAmIResponse();
                    // Each id is that of the first record of its type in the file, or Guid.Empty
                    // when there is none, whoever the caller is. CRM returns the ids of the
                    // calling user and that user's business unit and organization.
                    response.Results["OrganizationId"] = First(records, "organization");
                    response.Results["UserId"] = First(records, "systemuser");
                    response.Results["BusinessUnitId"] = First(records, "businessunit");
                    return response;
                case "ExecuteFetch":
                    response = new ExecuteFetchResponse();
                    // The stub always sets morerecords to "0" and ignores page and paging-cookie
                    // attributes. CRM reports further pages through this attribute.
                    response.Results["FetchXmlResult"] = new XElement("resultset", new XAttribute("morerecords", "0"),
                        Fetch(records, (string)request["FetchXml"]).Select(row => new XElement("result",
                            row.Values.Select(v => FetchValue(v.Key, v.Value is AliasedValue ? ((AliasedValue)v.Value).Value : v.Value)))))
                        .ToString(SaveOptions.DisableFormatting);
                    return response;
                case "AddMemberList":
                case "RemoveMemberList":
                    Guid listId = (Guid)request["ListId"];
                    Guid entityId = (Guid)request["EntityId"];
                    Entity list = Find(records, "list", listId);
                    int code = ((OptionSetValue)list["createdfromcode"]).Value;
                    List<Entity> members = records.Where(r => r.LogicalName == "listmember"
                        && Key(Get(r, "listid")) == Key(listId) && Key(Get(r, "entityid")) == Key(entityId)).ToList();
                    if (request.RequestName == "RemoveMemberList")
                    {
                        records.RemoveAll(members.Contains);
                        Save(records);
                        return new RemoveMemberListResponse();
                    }
                    if (members.Count == 0)
                    {
                        Entity member = new Entity("listmember", Guid.NewGuid());
                        member["listid"] = new EntityReference("list", listId);
                        member["entityid"] = new EntityReference(ObjectTypeCodes.First(c => c.Value == code).Key, entityId);
                        records.Add(member);
                        Save(records);
                    }
                    return new AddMemberListResponse();
                case "RetrieveAttribute":
                    string entityName = (string)request["EntityLogicalName"];
                    string attributeName = (string)request["LogicalName"];
                    // The metadata type is guessed from the first stored non-null value, and only
                    // LogicalName is filled in. An attribute that no record holds a value for
                    // throws a fault, whereas CRM answers from the schema whatever the data.
                    object sample = records.Where(r => r.LogicalName == entityName).Select(r => Get(r, attributeName)).FirstOrDefault(v => v != null);
                    AttributeMetadata metadata =
                        sample is string ? new StringAttributeMetadata() :
                        sample is bool ? new BooleanAttributeMetadata() :
                        sample is int ? new IntegerAttributeMetadata() :
                        sample is OptionSetValue ? new PicklistAttributeMetadata() :
                        sample is Money ? new MoneyAttributeMetadata() :
                        sample is DateTime ? new DateTimeAttributeMetadata() :
                        sample is EntityReference ? (AttributeMetadata)new LookupAttributeMetadata() : null;
                    if (metadata == null)
                        throw Fault(String.Format("Could not find attribute {0} of entity {1}", attributeName, entityName));
                    metadata.LogicalName = attributeName;
                    response = new RetrieveAttributeResponse();
                    response.Results["AttributeMetadata"] = metadata;
                    return response;
                default:
                    // Every other message throws NotSupportedException, unlike the real service,
                    // which handles many more requests.
                    throw new NotSupportedException(request.RequestName);
            }
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Associate and Disassociate always throw NotSupportedException here, while CRM links
            // or unlinks the records through the relationship.
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Records file

        private List<Entity> Load()
        {
            List<Entity> records = new List<Entity>();
            if (!File.Exists(path))
                return records;
            foreach (XElement element in XDocument.Load(path).Root.Elements())
            {
                Entity record = new Entity(element.Name.LocalName, Guid.Parse((string)element.Attribute("id")));
                foreach (XElement attribute in element.Elements())
                    record[attribute.Name.LocalName] = Parse(attribute);
                records.Add(record);
            }
            return records;
        }

        private void Save(List<Entity> records)
        {
            XElement root = new XElement("records", records.Select(r => new XElement(r.LogicalName,
                new XAttribute("id", r.Id), r.Attributes.Select(a => Write(a.Key, a.Value)))));
            // Written aside and then renamed over the file, so that another program never reads
            // half a file.
            string temporary = path + "." + Guid.NewGuid().ToString("N");
            root.Save(temporary);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }

        private static object Parse(XElement attribute)
        {
            string text = attribute.Value;
            switch ((string)attribute.Attribute("type"))
            {
                case null: return text;
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(text);
                case "decimal": return decimal.Parse(text, CultureInfo.InvariantCulture);
                case "money": return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "guid": return Guid.Parse(text);
                case "option": return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case "lookup":
                    return new EntityReference((string)attribute.Attribute("entity"), Guid.Parse(text)) { Name = (string)attribute.Attribute("name") };
                default: throw new NotSupportedException((string)attribute.Attribute("type"));
            }
        }

        private static XElement Write(string name, object value)
        {
            XElement element = new XElement(name);
            string type;
            if (value is string)
                type = null;
            else if (value is int)
                type = "int";
            else if (value is bool)
            {
                type = "bool";
                value = (bool)value ? "true" : "false";
            }
            else if (value is decimal)
                type = "decimal";
            else if (value is Money)
            {
                type = "money";
                value = ((Money)value).Value;
            }
            else if (value is DateTime)
            {
                type = "datetime";
                value = ((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            else if (value is Guid)
                type = "guid";
            else if (value is OptionSetValue)
            {
                type = "option";
                value = ((OptionSetValue)value).Value;
            }
            else if (value is EntityReference)
            {
                EntityReference reference = (EntityReference)value;
                type = "lookup";
                element.SetAttributeValue("entity", reference.LogicalName);
                element.SetAttributeValue("name", reference.Name);
                value = reference.Id;
            }
            else
                throw new NotSupportedException(value.GetType().Name);
            element.SetAttributeValue("type", type);
            element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            return element;
        }

        #endregion

        #region Record rules

        private static string PrimaryKey(string entityName)
        {
            return entityName == "email" ? "activityid" : entityName + "id";
        }

        private static Entity Find(List<Entity> records, string entityName, Guid id)
        {
            Entity record = records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id);
            if (record == null)
                throw Fault(String.Format("{0} With Id = {1} Does Not Exist", entityName, id));
            return record;
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        private static Guid First(List<Entity> records, string entityName)
        {
            return records.Where(r => r.LogicalName == entityName).Select(r => r.Id).FirstOrDefault();
        }

        private static object Get(Entity record, string attribute)
        {
            if (attribute == PrimaryKey(record.LogicalName))
                return record.Id;
            return record.Contains(attribute) ? record[attribute] : null;
        }

        /// <summary>
        /// A copy of the record with only the asked columns; an email's party list (to) is read
        /// from its activityparty records.
        /// </summary>
        private static Entity Project(List<Entity> records, Entity record, ColumnSet columns)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            foreach (string column in columns.AllColumns ? record.Attributes.Keys.ToArray() : columns.Columns.ToArray())
            {
                object value = record.LogicalName == "email" && column == "to"
                    ? new EntityCollection(records.Where(r => r.LogicalName == "activityparty"
                        && Key(Get(r, "activityid")) == Key(record.Id) && Key(Get(r, "participationtypemask")) == "2").ToList())
                    : Get(record, column);
                if (value != null)
                    copy[column] = value;
            }
            return copy;
        }

        /// <summary>
        /// Attributes set to null are removed; a party list is kept as activityparty records.
        /// </summary>
        private static void Merge(Entity record, Entity changes)
        {
            foreach (KeyValuePair<string, object> attribute in changes.Attributes)
            {
                if (attribute.Value == null)
                    record.Attributes.Remove(attribute.Key);
                else if (!(attribute.Value is EntityCollection))
                    record[attribute.Key] = attribute.Value;
            }
        }

        /// <summary>
        /// The value that equality compares: a lookup as its id, an option or money as its value,
        /// a Guid in any case with or without braces, other text case-insensitive.
        /// </summary>
        private static string Key(object value)
        {
            Guid guid;
            if (value == null)
                return null;
            if (value is AliasedValue)
                return Key(((AliasedValue)value).Value);
            if (value is EntityReference)
                return ((EntityReference)value).Id.ToString();
            if (value is OptionSetValue)
                return ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is Money)
                return ((Money)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is string && Guid.TryParse(((string)value).Trim('{', '}'), out guid))
                return guid.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        #endregion

        #region FetchXML

        private class Row
        {
            public Entity Record;
            public Dictionary<string, object> Values;
        }

        private static List<Row> Fetch(List<Entity> records, string fetchXml)
        {
            XElement fetch = XElement.Parse(fetchXml);
            XElement root = fetch.Element("entity");
            List<Row> rows = records
                .Where(r => r.LogicalName == (string)root.Attribute("name") && Matches(r, root))
                .SelectMany(r => Join(records, r, root, null).Select(values => new Row { Record = r, Values = values }))
                .ToList();

            // Sorting only reads attributes of the root record, so an order element inside a
            // link-entity is not applied.
            foreach (XElement order in root.Elements("order").Reverse())
            {
                string attribute = (string)order.Attribute("attribute");
                rows = ((string)order.Attribute("descending") == "true"
                    ? rows.OrderByDescending(row => Get(row.Record, attribute))
                    : rows.OrderBy(row => Get(row.Record, attribute))).ToList();
            }
            if ((string)fetch.Attribute("distinct") == "true")
            {
                rows = rows.GroupBy(row => String.Join("|", row.Values.Select(v => v.Key + "=" + Key(v.Value))))
                    .Select(group => group.First()).ToList();
            }
            // Only count trims the rows. The page attribute and aggregate queries are ignored,
            // unlike CRM.
            if (fetch.Attribute("count") != null)
                rows = rows.Take((int)fetch.Attribute("count")).ToList();
            return rows;
        }

        /// <summary>
        /// The rows that a record gives with its link-entities: its own chosen attributes (as
        /// AliasedValue under alias.attribute when it is a linked record) times the rows of each
        /// link. An inner link without a match drops the record; an outer one keeps it.
        /// </summary>
        private static List<Dictionary<string, object>> Join(List<Entity> records, Entity record, XElement node, string alias)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            IEnumerable<string> attributes = node.Element("all-attributes") != null
                ? record.Attributes.Keys.ToArray()
                : node.Elements("attribute").Select(a => (string)a.Attribute("name"));
            foreach (string attribute in attributes)
            {
                object value = Get(record, attribute);
                if (value != null && alias == null)
                    values[attribute] = value;
                else if (value != null)
                    values[alias + "." + attribute] = new AliasedValue(record.LogicalName, attribute, value);
            }

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>> { values };
            foreach (XElement link in node.Elements("link-entity"))
            {
                string name = (string)link.Attribute("name");
                string key = Key(Get(record, (string)link.Attribute("to")));
                List<Dictionary<string, object>> linked = records
                    .Where(r => r.LogicalName == name && key != null && Key(Get(r, (string)link.Attribute("from"))) == key && Matches(r, link))
                    .SelectMany(r => Join(records, r, link, (string)link.Attribute("alias") ?? name))
                    .ToList();
                if (linked.Count == 0 && (string)link.Attribute("link-type") == "outer")
                    continue;
                rows = rows.SelectMany(row => linked.Select(l => row.Concat(l).ToDictionary(v => v.Key, v => v.Value))).ToList();
            }
            return rows;
        }

        private static bool Matches(Entity record, XElement node)
        {
            return node.Elements("filter").All(filter => Test(record, filter));
        }

        private static bool Test(Entity record, XElement filter)
        {
            IEnumerable<bool> results = filter.Elements().Select(c => c.Name == "filter" ? Test(record, c) : Condition(record, c));
            return (string)filter.Attribute("type") == "or" ? results.Any(b => b) : results.All(b => b);
        }

        private static bool Condition(Entity record, XElement condition)
        {
            string value = Key(Get(record, (string)condition.Attribute("attribute")));
            string wanted = Key((string)condition.Attribute("value"));
            switch ((string)condition.Attribute("operator"))
            {
                case "eq": return value != null && value == wanted;
                case "ne": return value != wanted;
                case "null": return value == null;
                case "not-null": return value != null;
                case "in": return condition.Elements("value").Any(v => Key(v.Value) == value);
                case "like":
                    return value != null && Regex.IsMatch(value,
                        "^" + Regex.Escape((string)condition.Attribute("value")).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
                // Operators other than these six (such as gt, lt or between) throw
                // NotSupportedException here, though CRM accepts them.
                default: throw new NotSupportedException((string)condition.Attribute("operator"));
            }
        }

        /// <summary>
        /// One value of an ExecuteFetch result, written as CRM writes it.
        /// </summary>
        private static XElement FetchValue(string name, object value)
        {
            XElement element = new XElement(name);
            if (value is EntityReference)
            {
                EntityReference reference = (EntityReference)value;
                if (ObjectTypeCodes.ContainsKey(reference.LogicalName))
                    element.SetAttributeValue("type", ObjectTypeCodes[reference.LogicalName]);
                element.SetAttributeValue("name", reference.Name);
                value = reference.Id;
            }
            if (value is Guid)
                element.Value = ((Guid)value).ToString("B").ToUpperInvariant();
            else if (value is bool)
                element.Value = (bool)value ? "1" : "0";
            else if (value is DateTime)
                element.Value = ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            else
                element.Value = value is OptionSetValue || value is Money ? Key(value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            return element;
        }

        #endregion
    }
}
