using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	internal const string AssemblyConfiguration = "Debug";

	internal const string AssemblyFileVersion = "2.3.0.6";

	internal const string AssemblyInformationalVersion = "2.3.0.6+4415ea5e1b";

	internal const string AssemblyName = "Brarovo.Front.Api.PayKeeperSbp";

	internal const string AssemblyTitle = "Brarovo.Front.Api.PayKeeperSbp";

	internal const string AssemblyVersion = "2.3.0.0";

	internal const string GitCommitId = "4415ea5e1bf0f8de449b5903fce5fe6f2e9aa5dc";

	internal static readonly DateTime GitCommitDate = new DateTime(639186054180000000L, DateTimeKind.Utc);

	internal const bool IsPrerelease = false;

	internal const bool IsPublicRelease = true;

	internal const string RootNamespace = "Brarovo.Front.Api.PayKeeperSbp";
}
