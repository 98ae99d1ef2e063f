/*
 * The three possible responses to an event: Going, Maybe, Not Going.
 */
namespace Telnotor.Common.Models;

public enum EventResponseKind
{
    Going,
    Maybe,
    NotGoing,
}
