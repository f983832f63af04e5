/*
 * Describes a profile by name and deployment, either as a default profile or as one tied to a
 * recipient that may be a user. Sorting, equality and hashing all go through ToString, which
 * returns Name, so two profiles with the same name count as equal.
 */
using System;

namespace ValvaRo
{
    public class ItemProfile : IComparable
    {
        public bool IsDefault;

        public string Name;
        public Guid DeploymentId;
        public Guid RecipientId;

        public bool IsUser;

        public string SpecifiedUserName = string.Empty;

        public string License = string.Empty;
        
        public ItemProfile(string name, Guid deploymentId, string specifiedUserName)
        {
            Name = name;
            DeploymentId = deploymentId;
            // Only this constructor marks a profile as default; RecipientId stays Guid.Empty and
            // IsUser stays false.
            IsDefault = true;
            SpecifiedUserName = specifiedUserName;
        }

        public ItemProfile(string name, Guid deploymentId, Guid recipientId, bool isUser, string specifiedUserName)
        {
            Name = name;
            DeploymentId = deploymentId;
            RecipientId = recipientId;
            IsUser = isUser;
            SpecifiedUserName = specifiedUserName;
        }

        public override string ToString()
        {
            return Name;
        }

        #region IComparable Members

        int IComparable.CompareTo(object x)
        {
            // Throws InvalidCastException if x is not an ItemProfile; String.Compare is
            // culture-sensitive and sorts a null Name first.
            ItemProfile i = (ItemProfile)x;
            return String.Compare(Name, i.Name);
        }

        #endregion

        public override bool Equals(object x)
        {
            return x != null && x.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
