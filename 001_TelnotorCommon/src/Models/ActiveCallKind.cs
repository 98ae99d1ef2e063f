/*
 * Lists the three kinds an active call can be classified as.
 */
namespace Telnotor.Common.Models;

public enum ActiveCallKind
{
    Meeting,
    GroupCall,
    Dm,
}
