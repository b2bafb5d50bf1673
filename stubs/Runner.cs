static class RunnerMain { static void Main(string[] a){} }
