namespace PCCleaner;public record StartupProgram(string Name,string Value,string Key,string Scope);
