// Stand-in for the shop program (a whole host program, not rebuilt here): an executable that
// carries the database version in its file version, and does nothing when run.
static class Program
{
    static void Main()
    {
    }
}
