/*
 * Describes the plug-in assembly to Grasshopper: its name, description, fixed ID, author fields,
 * and a version read from the assembly's informational version attribute.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;

namespace SlopIfc.Grasshopper;

public sealed class SlopIfcInfo : GH_AssemblyInfo
{
    public override string Name => "SlopIfc";
    public override string Description => "IFC parsing and geometry through SlopIfc.";
    public override Guid Id => new("b18f1d3e-19b4-4c19-924b-1e355df73f1c");
    public override string AuthorName => "brivivan";
    public override string AuthorContact => "https://brivivan.example/slopifc";

    public override string AssemblyVersion
    {
        get
        {
            string version = typeof(SlopIfcInfo).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
            // Keeps only the text before the first '+', dropping any build metadata after it.
            return version.Split('+')[0];
        }
    }
}
