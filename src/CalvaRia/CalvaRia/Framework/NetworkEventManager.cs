/*
 * Watches operating-system network change notifications and tells subscribers when usable network
 * interfaces come up. The constructor hooks the static NetworkChange address and availability
 * events. Address changes are only logged. An availability change rescans all adapters, keeps
 * those that are up, can send and are not loopback, and raises NetworkAvailable with that list
 * when it is not empty. IsNetworkDisconnected answers on demand from a similar scan. Both
 * callbacks catch and log any exception, so errors never propagate back into the NetworkChange
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using NLog;

namespace CalvaRia.Framework {
    public class NetworkEventManager {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These static events hold a reference to this instance and nothing here unsubscribes, so
        /// every instance keeps receiving callbacks for the life of the process.
        /// </summary>
        public NetworkEventManager() {
            NetworkChange.NetworkAddressChanged += AddressChangedCallback;
            NetworkChange.NetworkAvailabilityChanged += AvailabilityChangedCallback;
        }

        /// <summary>
        /// Raised only from the availability callback, and only with a non-empty list of interfaces
        /// that passed its filter.
        /// </summary>
        public event Action<IList<NetworkInterface>> NetworkAvailable;

        /// <summary>
        /// True when no interface is both up and non-loopback. An empty adapter list also gives
        /// true, because All is true over no elements. Unlike the availability filter, receive-only
        /// interfaces count as connected here.
        /// </summary>
        public bool IsNetworkDisconnected() =>
            NetworkInterface.GetAllNetworkInterfaces().All(n => n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        
        private void AddressChangedCallback(object sender, EventArgs e) {
            try {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                    Log.Debug($"Address Changed: [id: {netInterface.Id}, name: {netInterface.Name}, status: {netInterface.OperationalStatus}]");
                }
            } catch (Exception ex) {
                Log.Error(ex, "Address changed callback failed");
            }
        }

        private void AvailabilityChangedCallback(object sender, EventArgs e) {
            try {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                List<NetworkInterface> networkInterfaces = new List<NetworkInterface>();
                
                foreach (NetworkInterface netInterface in adapters) {
                    Log.Debug($"Availability Changed: [id: {netInterface.Id}, name: {netInterface.Name}, status: {netInterface.OperationalStatus}]");

                    // An interface counts as available only if it is up, can send (is not
                    // receive-only) and is not loopback.
                    if (netInterface.OperationalStatus == OperationalStatus.Up && 
                        !netInterface.IsReceiveOnly &&
                        netInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
                        // The address dump goes to the console rather than to the logger, and only
                        // when debug logging is enabled.
                        if(Log.IsDebugEnabled) {
                            Log.Debug("Network Available: [id: " + netInterface.Id + ", name: " + netInterface.Name + "]");
                            ShowIpAddresses(netInterface.GetIPProperties());
                        }
                        
                        networkInterfaces.Add(netInterface);
                    }
                }
                
                // Nothing is raised when the change left no usable interface, for example when the
                // only network goes down.
                if (networkInterfaces.Count > 0) {
                    NetworkAvailable?.Invoke(networkInterfaces);
                }
            } catch (Exception ex) {
                Log.Error(ex, "Availability changed callback failed");
            }
        }

        /// <summary>
        /// Prints the DNS, anycast, multicast and unicast addresses of one adapter to the console;
        /// each section is skipped when its collection is null.
        /// </summary>
        private static void ShowIpAddresses(IPInterfaceProperties adapterProperties) {
            IPAddressCollection dnsServers = adapterProperties.DnsAddresses;
            if (dnsServers != null) {
                foreach (IPAddress dns in dnsServers) {
                    Console.WriteLine("  DNS Servers ............................. : {0}", dns);
                }
            }

            var anycast = adapterProperties.AnycastAddresses;
            if (anycast != null) {
                foreach (IPAddressInformation any in anycast) {
                    Console.WriteLine("  Anycast Address .......................... : {0} {1} {2}",
                        any.Address,
                        any.IsTransient ? "Transient" : "",
                        any.IsDnsEligible ? "DNS Eligible" : "");
                }

                Console.WriteLine();
            }

            var multicast = adapterProperties.MulticastAddresses;
            if (multicast != null) {
                foreach (IPAddressInformation multi in multicast) {
                    Console.WriteLine("  Multicast Address ....................... : {0} {1} {2}",
                        multi.Address,
                        multi.IsTransient ? "Transient" : "",
                        multi.IsDnsEligible ? "DNS Eligible" : "");
                }

                Console.WriteLine();
            }

            var unicast = adapterProperties.UnicastAddresses;
            if (unicast != null) {
                string dateTimeFormat = "dddd, MMMM dd, yyyy  hh:mm:ss tt";
                foreach (UnicastIPAddressInformation uni in unicast) {
                    Console.WriteLine("  Unicast Address ......................... : {0}", uni.Address);
                    Console.WriteLine("     Prefix Origin ........................ : {0}", uni.PrefixOrigin);
                    Console.WriteLine("     Suffix Origin ........................ : {0}", uni.SuffixOrigin);
                    Console.WriteLine("     Duplicate Address Detection .......... : {0}",
                        uni.DuplicateAddressDetectionState);
                    // Lifetimes are seconds remaining, so adding them to the current UTC time and
                    // converting to local time gives the moment the address stops being valid. For
                    // example, 3600 shows one hour from now. The preferred and DHCP lease
                    // lifetimes below are handled the same way.
                    DateTime validTime = DateTime.UtcNow + TimeSpan.FromSeconds(uni.AddressValidLifetime);
                    validTime = validTime.ToLocalTime();
                    Console.WriteLine("     Valid Life Time ...................... : {0}",
                        validTime.ToString(dateTimeFormat, System.Globalization.CultureInfo.CurrentCulture));
                    DateTime preferredTime = DateTime.UtcNow + TimeSpan.FromSeconds(uni.AddressPreferredLifetime);
                    preferredTime = preferredTime.ToLocalTime();
                    Console.WriteLine("     Preferred life time .................. : {0}",
                        preferredTime.ToString(dateTimeFormat,
                            System.Globalization.CultureInfo.CurrentCulture));
                    DateTime leaseTime = DateTime.UtcNow + TimeSpan.FromSeconds(uni.DhcpLeaseLifetime);
                    leaseTime = leaseTime.ToLocalTime();
                    Console.WriteLine("     DHCP Leased Life Time ................ : {0}",
                        leaseTime.ToString(dateTimeFormat,
                            System.Globalization.CultureInfo.CurrentCulture));
                }

                Console.WriteLine();
            }
        }
    }
}
