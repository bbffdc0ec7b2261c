/*
 * Computes once, when the type initializes, the stable string hash of each of five fixed names, so
 * other code can refer to them as integer keys.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
namespace RailroadsAutomation;

static class Keys {
    internal static readonly int State=StringExtensionMethods.GetStableHashCode("local.raa.state.v1");
    internal static readonly int Name=StringExtensionMethods.GetStableHashCode("local.raa.line");
    internal static readonly int JobTag=StringExtensionMethods.GetStableHashCode("local.raa.job");
    internal static readonly int Index=StringExtensionMethods.GetStableHashCode("local.raa.segment");
    internal static readonly int Error=StringExtensionMethods.GetStableHashCode("local.raa.error");
}
