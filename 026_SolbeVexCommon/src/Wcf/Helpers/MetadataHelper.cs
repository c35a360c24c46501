/*
 * Reads a service's published metadata and answers questions about it: its endpoints, the
 * addresses that serve a contract, its contract names, a contract's operations or callback type,
 * and the binding of one endpoint. Every public query goes through GetEndpoints. GetEndpoints
 * picks a transport from the address scheme and fetches metadata over WS-MetadataExchange. For
 * http and https, if that throws, it downloads the WSDL by HTTP GET instead. The endpoints it
 * returns are then filtered by contract namespace and name, and in some methods by binding type.
 * Overloads that take a contract Type first turn it into that namespace and name. No state is
 * kept, so each call fetches the metadata again.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SolbeVex.Common.Wcf.Helpers
{
    public static class MetadataHelper
    {
        /// <summary>
        /// Factor applied to each transport element's default MaxReceivedMessageSize so that larger
        /// metadata documents fit; with WCF's default of 65,536 bytes the limit becomes 327,680.
        /// </summary>
        const int MessageMultiplier = 5;

        /// <summary>
        /// Fetches metadata from a MEX endpoint over a custom binding built from the given
        /// transport element alone, then imports every endpoint it describes; any failure in the
        /// request or the import propagates to the caller.
        /// </summary>
        static ServiceEndpointCollection QueryMexEndpoint(string mexAddress, BindingElement bindingElement)
        {
            MetadataExchangeClient mexClient = new MetadataExchangeClient(
                new CustomBinding(bindingElement));
            WsdlImporter importer = new WsdlImporter(mexClient.GetMetadata(new EndpointAddress(mexAddress)));
            return importer.ImportAllEndpoints();
        }

        static ServiceEndpointCollection QueryHttpGetEndpoint(string httpGetAddress, BindingElement bindingElement)
        {
            if (!httpGetAddress.EndsWith("?wsdl"))
                httpGetAddress += "?wsdl";
            MetadataExchangeClient mexClient = new MetadataExchangeClient(
                new CustomBinding(bindingElement));
            WsdlImporter importer = new WsdlImporter(
                mexClient.GetMetadata(new Uri(httpGetAddress), 
                                      MetadataExchangeClientMode.HttpGet));
            return importer.ImportAllEndpoints();
        }

        /// <summary>
        /// Turns a contract interface into the namespace and name WCF publishes for it; a class, or
        /// an interface without the attribute, throws ArgumentException.
        /// </summary>
        static void GetContractInfo(Type contractType, out string contractNamespace, out string contractName)
        {
            if (!contractType.IsInterface)
                throw new ArgumentException(contractType + " is not an interface", "contractType");

            // Passing false reads only an attribute declared on this interface itself, not one
            // inherited from a base interface.
            object[] attributes = contractType.GetCustomAttributes(typeof(ServiceContractAttribute), false);

            if (attributes.Length == 0)
                throw new ArgumentException("Interface " + contractType + 
                    " does not have the ServiceContractAttribute", "contractType");

            ServiceContractAttribute serviceContractAttr = attributes[0] as ServiceContractAttribute;
            // A null Namespace falls back to WCF's default contract namespace. A null Name falls
            // back to the type's bare name.
            contractNamespace = serviceContractAttr.Namespace ?? "http://tempuri.org/";
            contractName = serviceContractAttr.Name ?? contractType.Name;
        }

        /// <summary>
        /// Guards the string overloads: a null or empty namespace or name throws ArgumentException
        /// before any network call is made.
        /// </summary>
        static void CheckContractInfo(string contractNamespace, string contractName)
        {
            if (string.IsNullOrEmpty(contractNamespace)) throw new ArgumentException("Empty namespace", "contractNamespace");
            if (string.IsNullOrEmpty(contractName)) throw new ArgumentException("Empty name", "contractName");
        }

        /// <summary>
        /// Any scheme other than net.tcp, net.pipe, http or https matches no case and yields an
        /// empty array; a malformed address throws from the Uri constructor before the switch.
        /// </summary>
        public static ServiceEndpoint[] GetEndpoints(string mexAddress)
        {
            Uri mexUri = new Uri(mexAddress);
            ServiceEndpointCollection endpointCollection = null;
            switch (mexUri.Scheme)
            {
                case "net.tcp":
                    {
                        TransportBindingElement bindingElement = new TcpTransportBindingElement();
                        // Each case builds a fresh binding element, so the factor is applied to
                        // that element's default limit once per call.
                        bindingElement.MaxReceivedMessageSize *= MessageMultiplier;
                        endpointCollection = QueryMexEndpoint(mexAddress, bindingElement);
                    }
                    break;
                case "net.pipe":
                    {
                        TransportBindingElement bindingElement = new NamedPipeTransportBindingElement();
                        bindingElement.MaxReceivedMessageSize *= MessageMultiplier;
                        endpointCollection = QueryMexEndpoint(mexAddress, bindingElement);
                    }
                    break;
                case "http":
                    {
                        TransportBindingElement bindingElement = new HttpTransportBindingElement();
                        bindingElement.MaxReceivedMessageSize *= MessageMultiplier;
                        // Exceptions from the MEX attempt are discarded so that the HTTP GET route
                        // gets its turn; after a throw, the endpoint collection is still null.
                        try
                        {
                            endpointCollection = QueryMexEndpoint(mexAddress, bindingElement);
                        }
                        catch 
                        {
                        }
                        // An exception from this second attempt is not caught and reaches the
                        // caller.
                        if (endpointCollection == null)
                            endpointCollection = QueryHttpGetEndpoint(mexAddress, bindingElement);
                    }
                    break;
                // Same two-step lookup as http, over an HTTPS transport element.
                case "https":
                    {
                        TransportBindingElement bindingElement = new HttpsTransportBindingElement();
                        bindingElement.MaxReceivedMessageSize *= MessageMultiplier;
                        try
                        {
                            endpointCollection = QueryMexEndpoint(mexAddress, bindingElement);
                        }
                        catch 
                        {
                        }
                        if (endpointCollection == null)
                            endpointCollection = QueryHttpGetEndpoint(mexAddress, bindingElement);
                    }
                    break;
            }
            // The collection stays null only when no case matched the scheme.
            if (endpointCollection != null)
                return Common.Collections.Collection.ToArray(endpointCollection);
            return new ServiceEndpoint[] { };
        }

        public static string[] GetAddresses(string mexAddress, Type contractType)
        {
            string contractNamespace, contractName;
            GetContractInfo(contractType, out contractNamespace, out contractName);
            return GetAddresses(mexAddress, contractNamespace, contractName);
        }

        public static string[] GetAddresses(string mexAddress, string contractNamespace, string contractName)
        {
            CheckContractInfo(contractNamespace, contractName);
            // Keeps endpoints whose contract namespace and name both equal the given strings
            // exactly (ordinal, case-sensitive), then maps each one to its absolute URI; a
            // contract exposed on both a TCP and an HTTP endpoint returns both addresses.
            return (string[])Common.Collections.Collection.ConvertAll(Common.Collections.Collection.FindAll(
                MetadataHelper.GetEndpoints(mexAddress),
                delegate(ServiceEndpoint endpoint)
                {
                    return endpoint.Contract.Namespace == contractNamespace && endpoint.Contract.Name == contractName;
                }), delegate(ServiceEndpoint endpoint)
            {
                return endpoint.Address.Uri.AbsoluteUri;
            });
        }

        public static string[] GetAddresses(string mexAddress, Type contractType, Type bindingType)
        {
            string contractNamespace, contractName;
            GetContractInfo(contractType, out contractNamespace, out contractName);
            return GetAddresses(mexAddress, contractNamespace, contractName, bindingType);
        }

        /// <summary>
        /// Filters like the three-argument overload and also by binding. IsInstanceOfType accepts
        /// subclasses, so typeof(Binding) matches every endpoint. A bindingType that is neither
        /// Binding nor derived from it throws ArgumentException.
        /// </summary>
        public static string[] GetAddresses(string mexAddress, string contractNamespace, string contractName, Type bindingType)
        {
            if (bindingType != typeof(Binding) && !bindingType.IsSubclassOf(typeof(Binding)))
                throw new ArgumentException(bindingType + " is not of type BindingType");
            return (string[])Common.Collections.Collection.ConvertAll(Common.Collections.Collection.FindAll(
                MetadataHelper.GetEndpoints(mexAddress),
                delegate(ServiceEndpoint endpoint)
                {
                    return endpoint.Contract.Namespace == contractNamespace && endpoint.Contract.Name == contractName && bindingType.IsInstanceOfType(endpoint.Binding);
                }), delegate(ServiceEndpoint endpoint)
                {
                    return endpoint.Address.Uri.AbsoluteUri;
                });
        }

        /// <summary>
        /// Lists contracts across every binding, since every endpoint binding is an instance of
        /// Binding.
        /// </summary>
        public static string[] GetContracts(string mexAddress)
        {
            return GetContracts(mexAddress, typeof(Binding));
        }

        public static string[] GetContracts(string mexAddress, Type bindingType)
        {
            if (bindingType != typeof(Binding) && !bindingType.IsSubclassOf(typeof(Binding)))
                throw new ArgumentException(bindingType + " is not of type BindingType");
            List<string> contractNames = new List<string>();
            foreach (ServiceEndpoint endpoint in Common.Collections.Collection.FindAll(
                MetadataHelper.GetEndpoints(mexAddress),
                delegate(ServiceEndpoint endpoint)
                {
                    return bindingType.IsInstanceOfType(endpoint.Binding);
                }))
            {
                string fullName = endpoint.Contract.Namespace + endpoint.Contract.Name;
                if (!contractNames.Contains(fullName))
                    contractNames.Add(fullName);
            }
            return contractNames.ToArray();
        }

        public static Type GetCallbackContract(string mexAddress, Type contractType)
        {
            string contractNamespace, contractName;
            GetContractInfo(contractType, out contractNamespace, out contractName);
            return GetCallbackContract(mexAddress, contractNamespace, contractName);
        }

        /// <summary>
        /// Returns the CallbackContractType of the first endpoint that matches the contract; it
        /// returns null when none matches or when fetching metadata throws.
        /// </summary>
        public static Type GetCallbackContract(string mexAddress, string contractNamespace, string contractName)
        {
            CheckContractInfo(contractNamespace, contractName);
            try
            {
                ServiceEndpoint endpoint = Common.Collections.Collection.First(GetEndpoints(mexAddress),
                    delegate(ServiceEndpoint ep)
                    {
                        return ep.Contract.Namespace == contractNamespace && ep.Contract.Name == contractName;
                    });
                if (endpoint != null)
                    return endpoint.Contract.CallbackContractType;
            }
            catch 
            {
            }
            return null;
        }

        public static string[] GetOperations(string mexAddress, Type contractType)
        {
            string contractNamespace, contractName;
            GetContractInfo(contractType, out contractNamespace, out contractName);
            return GetOperations(mexAddress, contractNamespace, contractName);
        }

        /// <summary>
        /// Unlike GetCallbackContract and QueryContract, this method lets metadata errors
        /// propagate; a contract absent from the metadata yields an empty array, and the names come
        /// from the first matching endpoint, in its operation order.
        /// </summary>
        public static string[] GetOperations(string mexAddress, string contractNamespace, string contractName)
        {
            CheckContractInfo(contractNamespace, contractName);
            ServiceEndpoint match = Common.Collections.Collection.First(MetadataHelper.GetEndpoints(mexAddress), delegate(ServiceEndpoint endpoint)
                {
                    return endpoint.Contract.Namespace == contractNamespace && endpoint.Contract.Name == contractName;
                });
            if (match == null)
                return new string[] { };
            return (string[])Common.Collections.Collection.ConvertAll(
                match.Contract.Operations, delegate(OperationDescription operation)
                {
                    return operation.Name;
                });
        }

        public static Binding GetBinding(string address)
        {
            ServiceEndpoint endpoint = Common.Collections.Collection.First(GetEndpoints(address),
                delegate(ServiceEndpoint ep)
                {
                    return ep.Address.Uri.AbsoluteUri == address;
                });
            if (endpoint == null) return null;
            return endpoint.Binding;
        }

        public static bool QueryContract(string mexAddress, Type contractType)
        {
            string contractNamespace, contractName;
            GetContractInfo(contractType, out contractNamespace, out contractName);
            return QueryContract(mexAddress, contractNamespace, contractName);
        }

        /// <summary>
        /// Any exception, including one from fetching metadata, becomes false, so a false result
        /// does not tell an absent contract apart from an unreachable service.
        /// </summary>
        public static bool QueryContract(string mexAddress, string contractNamespace, string contractName)
        {
            CheckContractInfo(contractNamespace, contractName);
            try
            {
                return Common.Collections.Collection.Exists(GetEndpoints(mexAddress),
                    delegate(ServiceEndpoint endpoint)
                    {
                        return endpoint.Contract.Namespace == contractNamespace && endpoint.Contract.Name == contractName;
                    });
            }
            catch 
            {
            }
            return false;
        }

    }
}
