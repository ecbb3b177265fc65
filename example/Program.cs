// Runs the host example on the commands read from standard input, one a line, printing the state after each.
var host = new Example.GameHost();
System.Console.Write(host.Report());
for (string line; (line = System.Console.ReadLine()) != null;)
{
    if (line.Trim().Length == 0) continue;
    System.Console.WriteLine("> " + line);
    System.Console.Write(host.Run(line));
}
