namespace rennevex.Pos.Tooling;

// SKELETON: to be filled in.
public static class CompareRunner
{
    public static int Run(string[] args) => 1;
}
