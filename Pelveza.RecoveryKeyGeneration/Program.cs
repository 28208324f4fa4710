using Pelveza.RecoveryKeyGeneration;

// Prints the outcome as a `<outcome>\t<detail>` line. Exit codes mirror RecoveryKeyGenerationOperation.Converge.
if (!OperatingSystem.IsWindows())
{
	Console.Error.WriteLine("recovery-key generation is a Windows operation.");
	// Exit code 3 is returned on non-Windows platforms.
	return 3;
}

return Run();

// The attribute lets the platform analyzer accept the Windows-only store, since calls reach Run
// only after the IsWindows check.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
static int Run()
{
	RecoveryKeyGenerationResult result = new RecoveryKeyGenerationOperation(new WindowsRecoveryKeyStore()).Converge();
	Console.WriteLine($"{result.Outcome}\t{result.Detail}");
	return result.ExitCode;
}
