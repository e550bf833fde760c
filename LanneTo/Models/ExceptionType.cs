/*
 * Pairs an integer exception type code with its name, both set by the constructor.
 */
using System;

namespace LanneTo.Models
{
    public class ExceptionType
    {
        public int Type { get; set; }
        public string Name { get; set; }

        public ExceptionType(int type, string name)
        {
            Type = type;
            Name = name;
        }
    }
}
