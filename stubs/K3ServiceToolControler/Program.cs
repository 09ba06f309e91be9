// Stand-in for K3ServiceToolControler.exe, the main program that part 001 starts after applying an
// update: it only says that it was started, and from where.
using System;

namespace K3ServiceToolControler
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("K3ServiceToolControler started in " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
