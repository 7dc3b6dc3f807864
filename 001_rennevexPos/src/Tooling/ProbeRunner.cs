namespace rennevex.Pos.Tooling;

// SKELETON: to be filled in.
public static class ProbeRunner
{
    public static int Run(string[] args) => 1;
    public static int TestPrint(string target) => 1;
}
