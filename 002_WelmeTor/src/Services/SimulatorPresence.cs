using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>One platform's probe outcome: whether it is installed and whether it is running.</summary>
public sealed record SimulatorPresence(SimulatorType Simulator, bool Installed, bool Running);
