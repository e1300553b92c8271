/*
 * Lists compose operations, each with an explicit numeric value.
 */
namespace BoxCar.Core.Compose;

public enum ComposeAction
{
    Up = 0,
    Down = 1,
    Restart = 2,
    RebuildService = 3,
}
