// Stand-in for the Windows firewall COM interop types (NetFwTypeLib, from hnetcfg.dll), which no
// registry serves: the interfaces, enums and members WindowsFirewall.cs uses, so that it compiles.
// There is no COM here, and nothing calls WindowsFirewall.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1, NET_FW_ACTION_MAX = 2 }

    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2, NET_FW_RULE_DIR_MAX = 3 }

    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_DOMAIN = 1, NET_FW_PROFILE2_PRIVATE = 2, NET_FW_PROFILE2_PUBLIC = 4, NET_FW_PROFILE2_ALL = 0x7fffffff }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        string RemoteAddresses { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        int Profiles { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }

    public interface INetFwRule2 : INetFwRule { }

    public interface INetFwRule3 : INetFwRule2
    {
        int SecureFlags { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
        INetFwRule Item(string name);
    }

    public interface INetFwPolicy2
    {
        int CurrentProfileTypes { get; }
        INetFwRules Rules { get; }
        // The indexed property DefaultOutboundAction, which C# reaches through its accessor.
        void set_DefaultOutboundAction(NET_FW_PROFILE_TYPE2_ profileType, NET_FW_ACTION_ action);
    }
}
