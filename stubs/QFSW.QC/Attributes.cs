// Stand-in for the Quantum Console's attributes: [Command] marks a static method as a console command, [CommandParameterDescription] describes a parameter for 'help'.
using System;

namespace QFSW.QC
{
    /// <summary>Marks a static method as a console command, found by the console in every loaded assembly that
    /// references this one. A bare [Command] takes the method's name; names are case-sensitive.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public readonly string Alias;
        public readonly string Description;

        public CommandAttribute() { }

        public CommandAttribute(string alias, string description = null)
        {
            Alias = alias;
            Description = description;
        }
    }

    /// <summary>What a command's parameter means, shown by 'help'.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class CommandParameterDescriptionAttribute : Attribute
    {
        public readonly string Description;

        public CommandParameterDescriptionAttribute(string description) { Description = description; }
    }
}
