// Stand-in for the oblazo Synergy server's import model: only the members the connector calls.
using System;
using System.Collections.Generic;

namespace Contracts.Data.ImportModel
{
    public enum ImportMode
    {
        ImportAlways
    }

    public class EnumValue
    {
        public string string_value { get; set; }
    }

    public class Address
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string PostCode { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class AttributeList : List<Attribute>
    {
        public static AttributeList Create(params Attribute[] attributes)
        {
            AttributeList list = new AttributeList();
            list.AddRange(attributes);
            return list;
        }
    }

    #region [Identities]
    public abstract class Identity
    {
        public string UniqueID { get; set; }
    }

    public class AttributeIdentity : Identity
    {
    }

    public class PropertyIdentity : Identity
    {
    }

    public class EntityIdIdentity : Identity
    {
    }

    public class MultipleIdentity : Identity
    {
        public List<Identity> Identities { get; } = new List<Identity>();
    }
    #endregion [Identities]

    #region [Entities]
    public abstract class ImportEntity
    {
        public ImportMode ImportMode { get; set; }
        public Identity Identity { get; private set; }
        public bool IncludedInTestMode { get; set; }

        public void IdentifyByAttribute(Attribute attribute)
        {
            if (attribute != null)
            {
                AddIdentity(new AttributeIdentity { UniqueID = attribute.Value?.ToString() });
            }
        }

        public void IdentifyByProperty(string property_name)
        {
            AddIdentity(new PropertyIdentity { UniqueID = GetType().GetProperty(property_name)?.GetValue(this)?.ToString() });
        }

        public void IdentifyByEntityID(Guid entity_id)
        {
            AddIdentity(new EntityIdIdentity { UniqueID = entity_id.ToString() });
        }

        private void AddIdentity(Identity identity)
        {
            if (!(Identity is MultipleIdentity multiple_identity))
            {
                Identity = multiple_identity = new MultipleIdentity();
            }
            multiple_identity.Identities.Add(identity);
        }
    }

    public abstract class AttributedImportEntity : ImportEntity
    {
        public AttributeList Attributes { get; set; } = new AttributeList();
    }

    public class Contact : AttributedImportEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }

    public class Company : AttributedImportEntity
    {
        public string Name { get; set; }
        public List<Contact> StaffContacts { get; set; } = new List<Contact>();
    }

    public class Project : AttributedImportEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ProjectNote> Notes { get; set; } = new List<ProjectNote>();
    }

    public class ProjectNote : ImportEntity
    {
        public string Body { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ExternalID { get; set; }
        public string Subject { get; set; }
        public Contact From { get; set; }
    }

    public class ModelRoot
    {
        public List<Contact> Contacts { get; } = new List<Contact>();
        public List<Company> Companies { get; } = new List<Company>();
        public List<Project> Projects { get; } = new List<Project>();
        public bool IsTestMode { get; set; }
    }
    #endregion [Entities]
}
