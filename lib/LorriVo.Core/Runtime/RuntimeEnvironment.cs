namespace LorriVo.Core.Runtime
{
    /// <summary>
    /// What a server runs in; a server without one of its own uses the default.
    /// </summary>
    public abstract class RuntimeEnvironment
    {
        /// <summary>The Java set-up a Java server without its own runs with.</summary>
        public static JavaRuntimeEnvironment JavaDefault { get; } = new JavaRuntimeEnvironment("java", "-Xmx1024M -Xms1024M", "nogui");
    }

    /// <summary>
    /// The Java executable and the arguments before and after <c>-jar file</c>.
    /// </summary>
    public sealed class JavaRuntimeEnvironment : RuntimeEnvironment
    {
        public JavaRuntimeEnvironment(string javaPath, string javaPreArguments, string javaPostArguments)
        {
            JavaPath = javaPath;
            JavaPreArguments = javaPreArguments;
            JavaPostArguments = javaPostArguments;
        }

        public string JavaPath { get; set; }

        public string JavaPreArguments { get; set; }

        public string JavaPostArguments { get; set; }

        public JavaRuntimeEnvironment Clone() => new JavaRuntimeEnvironment(JavaPath, JavaPreArguments, JavaPostArguments);

        /// <summary>The arguments that start <paramref name="jarFile"/>.</summary>
        public string GetArguments(string jarFile)
            => string.Join(" ", new[] { JavaPreArguments, "-jar \"" + jarFile + "\"", JavaPostArguments }).Trim();
    }
}
