/*
 * One-byte values naming a video role and codec; zero matches no member.
 */
namespace PomocZdalna.Protocol
{
    public enum VideoRole : byte { 
        Student         = 1,
        Teacher         = 2,
    }
    public enum VideoCodec : byte { 
        Jpeg            = 1,
    }
 }
