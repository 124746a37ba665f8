using System;
using System.Text.Json;
using FFMpegCore;
using GspTools.Core.Configuration;

namespace WelmeTor.Services;

public sealed record GsproCopy(int Pid, DateTime StartUtc);

public sealed record ConnectCopy(int Pid, int ParentPid, DateTime StartUtc);
