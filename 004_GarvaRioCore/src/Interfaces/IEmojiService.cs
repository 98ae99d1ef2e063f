/*
 * Contract supplying a list of commonly used emoji strings.
 */
namespace GarvaRio.Core.Interfaces;

public interface IEmojiService
{
    IEnumerable<string> GetCommonEmojis();
}
