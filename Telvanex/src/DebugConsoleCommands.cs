/*
 * Adds the maintenance commands to the environment's console, each built with the bot, device
 * manager or worktable it acts on.
 */
using Telvanex.Tools;

namespace Telvanex
{
    /// <summary>
    /// Puts the maintenance console's stage, worktable and diagnostic commands on the console.
    /// </summary>
    internal static class DebugConsoleCommands
    {
        internal static void RegisterCommands(Environment env)
        {
            var console = env.ConsoleVM;
            // The bot is read once here, and every stage command receives this same instance.
            var bot = env.DeviceManager.Bot;
            console.TryRegister(new MoveCommand(bot, console));
            console.TryRegister(new StageInitCommand(bot, console));
            console.TryRegister(new StopCommand(env.DeviceManager));
            console.TryRegister(new IOStatsCommand(bot, console));
            console.TryRegister(new HumidityTemperatureCommand(bot, console));
            console.TryRegister(new SquiggleFirmwareVersionCommand(bot, console));
            console.TryRegister(new OffsetsCommand(env.Worktable, console));
            console.TryRegister(new GCCommand());
        }
    }
}
