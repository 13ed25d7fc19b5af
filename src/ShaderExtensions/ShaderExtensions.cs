/*
 * Declares marker attributes for structs and their fields; the constructors discard their XML
 * element argument and store nothing, so the attributes only tag code.
 */
using System;

namespace ShaderExtensions
{
    [AttributeUsage(AttributeTargets.Struct)]
    class SxUniformBufferAttribute : Attribute
    {
        public SxUniformBufferAttribute(string xmlElement) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    class SxUniformBufferLookupAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    class SxPushConstantAttribute : Attribute
    {
        public SxPushConstantAttribute(string xmlElement) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    class SxPushConstantLookupAttribute : Attribute { }
}
