using System.Collections.Specialized;

namespace VCCApp.Models;

/// <summary>
/// A vcc:// link taken apart: vcc://{UtilityType}/{Command}?{Parameters}.
/// </summary>
public class VCCSchemeRequest
{
    public enum VCCUtilityType
    {
        unknown,
        vpm
    }

    public enum VPMCommand
    {
        unknown,
        addRepo
    }

    public VCCUtilityType UtilityType;
    public VPMCommand Command;
    public NameValueCollection Parameters = new();
}
