/*
 * Builds a WCF custom binding from the elements of a transport-secured NetNamedPipeBinding,
 * putting an AclSecuredNamedPipeTransportBindingElement wrapper in place of the named pipe
 * transport element. The current user's SID is added to its allowed users.
 */
using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Security.Principal;

namespace TorneTor.Communication
{
    public class AclSecuredNamedPipeBinding : CustomBinding
    {
        public AclSecuredNamedPipeBinding()
        {
            foreach (BindingElement bindingElement in new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport).CreateBindingElements())
            {
                NamedPipeTransportBindingElement transportBindingElement = bindingElement as NamedPipeTransportBindingElement;
                Elements.Add(transportBindingElement != null
                    ? new AclSecuredNamedPipeTransportBindingElement(transportBindingElement)
                    : bindingElement);
            }

            this.AddUserOrGroup(WindowsIdentity.GetCurrent().User);
        }

        /// <summary>
        /// Adds the SID to the transport element's AllowedUsers, skipping it if it is already
        /// present. This relies on the constructor having added that element.
        /// </summary>
        public void AddUserOrGroup(SecurityIdentifier sid)
        {
            AclSecuredNamedPipeTransportBindingElement binding = Elements.Find<AclSecuredNamedPipeTransportBindingElement>();
            var allowedUsers = binding.AllowedUsers;
            if (!allowedUsers.Contains(sid))
            {
                allowedUsers.Add(sid);
            }
        }
    }
}
