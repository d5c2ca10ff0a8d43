namespace System.Runtime.CompilerServices;

// Types the C# compiler needs for records, init and required members; net48 lacks them.
static class IsExternalInit;
sealed class RequiredMemberAttribute : Attribute;
sealed class CompilerFeatureRequiredAttribute(string featureName) : Attribute
{
    public string FeatureName => featureName;
}
