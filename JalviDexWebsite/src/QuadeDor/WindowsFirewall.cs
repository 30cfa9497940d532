/*
 * Manages the Windows firewall through the HNetCfg COM objects: it adds outbound TCP allow or
 * block rules for a remote address, enables, disables or deletes rules by name, and switches the
 * default outbound action for the three profiles. Each method creates its own policy object from
 * the ProgID, so no state is shared between calls and no call order is required. Changes go
 * straight into the live system policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using NetFwTypeLib;
using System.Net;

namespace QuadeDor
{
    public class WindowsFirewall
    {
        /// <summary>
        /// Builds an enabled outbound TCP rule for remoteIp on the profiles active at this moment;
        /// the rule does not follow later profile changes. remoteIp is passed unchanged to
        /// RemoteAddresses, so it may be one address, a range or a comma list in the firewall's
        /// syntax. The firewall allows duplicate names, so calling twice with the same name adds a
        /// second rule.
        /// </summary>
        public void AllowIp(string name, string remoteIp)
        {
            Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            var fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tNetFwPolicy2);
            // A bitmask of the active profiles (Domain 1, Private 2, Public 4), so a value of 6
            // means the rule applies to Private and Public.
            int CurrentProfiles = fwPolicy2.CurrentProfileTypes;

            INetFwRule3 firewallRule = (INetFwRule3)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            firewallRule.Enabled = true;
            firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            firewallRule.RemoteAddresses = remoteIp;
            firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
            // 6 is the IANA protocol number for TCP, so UDP traffic to the same address is not
            // covered by this rule.
            firewallRule.Protocol = 6;
            firewallRule.Name = name;
            firewallRule.Profiles = CurrentProfiles;

            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            fireWallPolicy.Rules.Add(firewallRule);
        }

        /// <summary>
        /// Same rule shape as AllowIp, but with the block action. The firewall gives block rules
        /// precedence over allow rules, so an address blocked here stays blocked even if an allow
        /// rule also lists it.
        /// </summary>
        public static void BlockIp(string name, string remoteIp)
        {
            Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            var fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tNetFwPolicy2);
            int CurrentProfiles = fwPolicy2.CurrentProfileTypes;

            INetFwRule3 firewallRule = (INetFwRule3)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            firewallRule.Enabled = true;
            firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
            firewallRule.RemoteAddresses = remoteIp;
            firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
            firewallRule.Protocol = 6;
            firewallRule.Name = name;
            firewallRule.Profiles = CurrentProfiles;

            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            fireWallPolicy.Rules.Add(firewallRule);
        }

        /// <summary>
        /// Rules.Item matches the exact name and throws when no rule has it. The catch turns that
        /// case into a no-op, so the caller gets no sign of whether anything changed.
        /// </summary>
        public static void DisableRule(string name)
        {
            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                INetFwRule3 rule = (INetFwRule3)fireWallPolicy.Rules.Item(name);
                if (rule != null)
                {
                    rule.Enabled = false;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Re-enables a rule switched off by DisableRule, keeping its addresses and profiles
        /// instead of rebuilding it.
        /// </summary>
        public static void EnableRule(string name)
        {
            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                INetFwRule3 rule = (INetFwRule3)fireWallPolicy.Rules.Item(name);
                if (rule != null)
                {
                    rule.Enabled = true;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private static void Test()
        {
            var RuleName = "Rule27550848name2";

            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                INetFwRule3 rule = (INetFwRule3)fireWallPolicy.Rules.Item(RuleName);
                long SecureFlagsFromRule = rule.SecureFlags;
                Console.WriteLine("Flags= " + SecureFlagsFromRule);
            }
            catch (Exception ex)
            {
            }
        }

        private static long ToInt(string addr)
        {
            return (uint)System.Net.IPAddress.NetworkToHostOrder(
                 (int)System.Net.IPAddress.Parse(addr).Address);
        }

        /// <summary>
        /// Returns false at the first failure, and any rules removed before that point stay
        /// removed.
        /// </summary>
        internal bool RemoveAllRules()
        {
            try
            {
                Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                var fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tNetFwPolicy2);

                // The rules are copied to a list first, so removing them does not disturb the
                // enumeration.
                foreach (INetFwRule rule in fwPolicy2.Rules.Cast<INetFwRule>().ToList())
                {

                    // IndexOf with a string argument is a case-sensitive, culture-aware substring
                    // match, so a name containing the marker anywhere is removed, but a
                    // differently cased one is kept.
                    if (rule.Name.IndexOf("SmartyVideo_") != -1)
                    {
                        INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                        fireWallPolicy.Rules.Remove(rule.Name);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the rule with this fixed name was found and disabled. A failed
        /// lookup returns false.
        /// </summary>
        internal bool DisableMicrosoftEdgeRules()
        {
            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                INetFwRule3 rule = (INetFwRule3)fireWallPolicy.Rules.Item("Microsoft Edge");
                if (rule != null)
                {
                    rule.Enabled = false;
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the first rule whose name contains RuleName, then stops. For example, with
        /// rules "A12" and "A1", RuleName "A1" removes whichever is enumerated first. It returns
        /// true even when nothing matched. An empty RuleName matches at index 0, so the first rule
        /// enumerated is removed.
        /// </summary>
        public static bool RemoveFirewallRule(string RuleName)
        {
            try
            {
                {
                    Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                    var fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tNetFwPolicy2);

                    foreach (INetFwRule rule in fwPolicy2.Rules)
                    {
                        if (rule.Name.IndexOf(RuleName) != -1)
                        {
                            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                            fireWallPolicy.Rules.Remove(rule.Name);
                            break;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static string ExcludeIPs(string[] ipArray)
        {
            int[] numArr = new int[ipArray.Length + 0];
            string result = "1.1.1.1";

            int i = 0;
            while (i < ipArray.Length)
            {
                i++;
            }

            result = "-255.255.255.255";
            return result;
        }

        /// <summary>
        /// Sets the default outbound action to block for the public, private and domain profiles,
        /// so outbound traffic matching no allow rule is dropped. Rules from AllowIp then become
        /// the only permitted destinations.
        /// </summary>
        public void BlockDefault()
        {
            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, NET_FW_ACTION_.NET_FW_ACTION_BLOCK);
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, NET_FW_ACTION_.NET_FW_ACTION_BLOCK);
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN, NET_FW_ACTION_.NET_FW_ACTION_BLOCK);
        }

        /// <summary>
        /// Restores allow as the default outbound action for the same three profiles. Rules added
        /// by BlockIp keep blocking their addresses.
        /// </summary>
        public void AllowDefault()
        {
            INetFwPolicy2 fireWallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
            fireWallPolicy.set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN, NET_FW_ACTION_.NET_FW_ACTION_ALLOW);
        }
    }
}
