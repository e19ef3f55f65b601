// Stands in for the game client (Minecraft with NeoForge), which these machines lack. The backend
// stand-in compiles this class with this machine's javac and packs it into the NeoForge package as
// the version's main class. Started by the launcher, it writes what it was started with to
// standin-client.txt in the game folder (--gameDir) and exits.
package net.minecraft.client.main;

import java.lang.management.ManagementFactory;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.HashMap;
import java.util.List;
import java.util.Map;

public class Main {
    public static void main(String[] args) throws Exception {
        Map<String, String> options = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i++)
            if (args[i].startsWith("--")) options.put(args[i].substring(2), args[i + 1]);
        Files.write(Paths.get(options.getOrDefault("gameDir", "."), "standin-client.txt"), List.of(
            "username=" + options.get("username"),
            "gameDir=" + options.get("gameDir"),
            "server=" + options.get("quickPlayMultiplayer"),
            "jvm=" + String.join(" ", ManagementFactory.getRuntimeMXBean().getInputArguments()),
            "args=" + String.join(" ", args)));
    }
}
