// Stand-in for Clonesoft.Json, which is Newtonsoft.Json under another namespace: its namespaces hand on to
// Newtonsoft.Json through the plug-in's project-wide usings; the one type the files name in full is Newtonsoft's own.
namespace Clonesoft.Json { }
namespace Clonesoft.Json.Linq { }
namespace Clonesoft.Json.Serialization
{
    public class DefaultContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver { }
}
