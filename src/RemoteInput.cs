/*
 * Record for one remote input event; unset fields default to zero and the left button.
 */
namespace Hive.Core;

public sealed record RemoteInput(string Action, double X = 0, double Y = 0, string Button = "left", int Key = 0, int Delta = 0);
