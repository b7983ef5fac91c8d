using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Channels;

namespace TorneTor.Communication
{
    /// <summary>
    /// Named pipe transport whose pipe admits only AllowedUsers. The framework's pipe listener
    /// builds the pipe's access list from the transport element's internal AllowedUsers list, which
    /// this class makes reachable.
    /// </summary>
    public class AclSecuredNamedPipeTransportBindingElement : NamedPipeTransportBindingElement
    {
        private static readonly PropertyInfo allowedUsersProperty =
            typeof(NamedPipeTransportBindingElement).GetProperty("AllowedUsers", BindingFlags.Instance | BindingFlags.NonPublic);

        public AclSecuredNamedPipeTransportBindingElement(NamedPipeTransportBindingElement elementToBeCloned)
            : base(elementToBeCloned)
        {
        }

        public List<SecurityIdentifier> AllowedUsers
        {
            get { return (List<SecurityIdentifier>)allowedUsersProperty.GetValue(this); }
        }
    }
}
