namespace System.Runtime.CompilerServices;

/// <summary>Lets net48 compile the records of the game server's stand-in.</summary>
static class IsExternalInit { }
