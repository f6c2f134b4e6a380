using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace SimpleJson
{
	[GeneratedCode("simple-json", "1.0.0")]
	internal interface IJsonSerializerStrategy
	{
		bool TrySerializeNonPrimitiveObject(object input, out object output);
		object DeserializeObject(object value, System.Type type);
	}
}
