/*
 * Status kinds a video source reports; Recording is zero and the default.
 */
namespace WelmeTor.Services.Video;

public enum SourceStatusKind
{
    Recording,    
    Disabled,     
    Capturing,    
    Error,        
    Recovered,    
    DisplayMissing
}
