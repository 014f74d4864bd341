// Stand-in for the phone platform (Android): starts the app against the API address given with
// --api and reads commands from standard input, one a line, printing the screen after each.
namespace PhoneHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--api");
            string api = at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:5080/";
            var phone = new Phone(api);
            Console.WriteLine(phone.Run(""));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                Console.WriteLine(phone.Run(line));
            }
        }
    }
}
