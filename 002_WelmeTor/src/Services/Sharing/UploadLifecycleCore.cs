using System.Diagnostics.CodeAnalysis;

namespace WelmeTor.Services.Sharing;
