/*
 * Prompts on the same line and returns the reply, or null once input has ended.
 */
using System;

namespace DeltaRewardsSearchInF
{
    static partial class Program
    {
        static public String ask(String question)
        {
            Console.Write(question);
            return Console.ReadLine();
        }
    }
}
