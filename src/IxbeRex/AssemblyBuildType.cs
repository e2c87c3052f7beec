/*
 * Assembly attribute that upper-cases a build type name and parses it into BuildType; a name with
 * no matching member throws.
 */
using System;

namespace IxbeRex
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildType : Attribute
    {
        public BuildType buildType { get; private set; }
        public AssemblyBuildType(string type)
        {
            this.buildType = (BuildType)Enum.Parse(typeof(BuildType), type.ToUpper());
        }
    }
}
