/*
 * Holds an organization's name, its organization and deployment Guids, and a license string.
 * ToString returns Name, so displays and lists show the organization by name.
 */
using System;

namespace ValvaRo
{
    public class ItemOrganization
    {
        public string Name;
        public Guid OrganizationId;
        public Guid DeploymentId;
        public string License = string.Empty;

        /// <summary>
        /// License keeps its empty-string default here; only the four-argument constructor
        /// overwrites it.
        /// </summary>
        public ItemOrganization(string name, Guid organizationId, Guid deploymentId)
        {
            Name = name;
            OrganizationId = organizationId;
            DeploymentId = deploymentId;
        }

        public ItemOrganization(string name, Guid organizationId, Guid deploymentId, string license)
        {
            Name = name;
            OrganizationId = organizationId;
            DeploymentId = deploymentId;
            License = license;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
