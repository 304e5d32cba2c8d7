/*
 * Console command that switches the optional script sets on and off. Execute expects exactly two
 * space-separated tokens, a set name and on or off, both matched case-sensitively; anything else
 * prints an error and changes nothing. The internal set is added to or removed from the
 * ScriptManager directly. The maintenance set is switched by writing the bot's MaintenanceMode
 * setting instead.
 */
using System;
using Telvanex.Base.Controls;
using Telvanex.Devices;
using Telvanex.Shared;

namespace Telvanex.ScriptManager;

internal class ScriptManagerConsoleCommand : IConsoleCommand
{
    private readonly IConsole console;
    private readonly ScriptManager scriptManager;
    private readonly Bot Bot;

    public ScriptManagerConsoleCommand(ScriptManager scriptManager, IConsole console, Bot bot)
    {
        this.scriptManager = scriptManager;
        this.console = console;
        this.Bot = bot;
    }

    // "scriptmanager" can be sent using the console:
    // turn maintenance or internal scripts on/off:
    // "scriptmanager maintenance on"
    // "scriptmanager maintenance off"
    // "scriptmanager internal on"
    // "scriptmanager internal off"

    public string CommandKey => "scriptmanager";

    private static readonly char[] argSplitter = [' '];

    public void Execute(string argString)
    {
        // RemoveEmptyEntries lets repeated spaces pass, so "internal  on" splits into two tokens,
        // but "internal on now" gives three and is rejected.
        string[] args = argString.Split(argSplitter, StringSplitOptions.RemoveEmptyEntries);

        if (args.Length != 2)
        {
            console.WriteLine($"{CommandKey}: unexpected argument count: {args.Length} (expected: 2)");
            return;
        }

        // Both tokens are parsed before the check, so one message covers either being unknown; for
        // example, "Maintenance on" fails on the capital M.
        Command? command = GetCommand(args[0]);
        bool? onOff = GetOnOff(args[1]);

        if (!command.HasValue || !onOff.HasValue)
        {
            console.WriteLine(CommandKey + ": unknown command: " + argString);
            return;
        }

        switch (command.Value)
        {
            case Command.Maintenance:
                SetMaintenanceScripts(onOff.Value);
                return;

            case Command.Internal:
                SetInternalScripts(onOff.Value);
                return;
        }
    }

    /// <summary>
    /// Ordinal comparison matches only the exact lowercase words, and null marks an unrecognised
    /// token; GetCommand below works the same way.
    /// </summary>
    private bool? GetOnOff(string onOffSwitch)
    {
        if (string.CompareOrdinal("on", onOffSwitch) == 0)
        {
            return true;
        }
        else if (string.CompareOrdinal("off", onOffSwitch) == 0)
        {
            return false;
        }
        return null;
    }

    private enum Command
    {
        Maintenance,
        Internal
    }

    private Command? GetCommand(string commandString)
    {
        if (string.CompareOrdinal("maintenance", commandString) == 0)
        {
            return Command.Maintenance;
        }
        else if (string.CompareOrdinal("internal", commandString) == 0)
        {
            return Command.Internal;
        }
        return null;
    }

    /// <summary>
    /// Does not call the ScriptManager; it only changes the bot's MaintenanceMode value.
    /// </summary>
    private void SetMaintenanceScripts(bool value)
    {
        if (value)
        {
            console.WriteLine("turning maintenance scripts on");
            Bot.ActiveConfiguration.MaintenanceMode.SetValue(IBotSettings.DisableEnableEnum.Enable);
        }
        else
        {
            console.WriteLine("turning maintenance scripts off");
            Bot.ActiveConfiguration.MaintenanceMode.SetValue(IBotSettings.DisableEnableEnum.Disable);
        }
    }

    /// <summary>
    /// Repeating "on" leaves the list unchanged because AddScripts drops scripts that are already
    /// active, and "off" before any "on" is a no-op.
    /// </summary>
    private void SetInternalScripts(bool value)
    {
        if (value)
        {
            console.WriteLine("turing internal scripts on");
            scriptManager.AddInternalScripts();
        }
        else
        {
            console.WriteLine("turning internal scripts off");
            scriptManager.RemoveInternalScripts();
        }
    }
}
