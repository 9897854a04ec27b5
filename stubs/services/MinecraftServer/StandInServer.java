// Stand-in for the Minecraft server, and for the installers and Spigot's BuildTools that make one.
// Not the game: no world, no players and no game protocol. The stand-in web service hands out this
// one jar as every Java software's server jar, installer and BuildTools.
//
// As a server (java -jar server.jar): reads server.properties, prints a server's start-up lines
// ending in `Done (...)! For help, type "help"`, answers help, list, say and unknown commands in
// `[HH:MM:SS] [Server thread/INFO]: ...` lines and stops on stop; with enable-query=true it answers
// the GameSpy4 query protocol on query.port.
// As an installer: `--installServer` (Forge, NeoForge) copies itself to its own name less
// "-installer"; `install server GAME LOADER --install-dir=DIR` (Quilt) to DIR/quilt-server-launch.jar;
// `--rev VERSION --output-dir DIR [--compile craftbukkit]` (BuildTools) to DIR/spigot-VERSION.jar
// or DIR/craftbukkit-VERSION.jar.
import java.io.BufferedReader;
import java.io.ByteArrayOutputStream;
import java.io.File;
import java.io.FileInputStream;
import java.io.InputStreamReader;
import java.io.Reader;
import java.net.DatagramPacket;
import java.net.DatagramSocket;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.nio.file.StandardCopyOption;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.Arrays;
import java.util.List;
import java.util.Properties;
import java.util.Random;

public final class StandInServer {
    private static final DateTimeFormatter TIME = DateTimeFormatter.ofPattern("HH:mm:ss");

    private static final Properties properties = new Properties();

    public static void main(String[] args) throws Exception {
        List<String> list = Arrays.asList(args);
        Path self = Paths.get(StandInServer.class.getProtectionDomain().getCodeSource().getLocation().toURI());
        if (list.contains("--installServer")) {
            String name = self.getFileName().toString().replace("-installer", "");
            install(self, Paths.get(name));
        } else if (list.size() >= 4 && list.get(0).equals("install") && list.get(1).equals("server")) {
            String directory = ".";
            for (String argument : list)
                if (argument.startsWith("--install-dir="))
                    directory = argument.substring("--install-dir=".length());
            install(self, Paths.get(directory, "quilt-server-launch.jar"));
        } else if (list.contains("--rev")) {
            String version = list.get(list.indexOf("--rev") + 1);
            String output = list.contains("--output-dir") ? list.get(list.indexOf("--output-dir") + 1) : ".";
            boolean craftBukkit = list.contains("craftbukkit");
            System.out.println("Compiling " + (craftBukkit ? "CraftBukkit" : "Spigot") + " " + version);
            install(self, Paths.get(output, (craftBukkit ? "craftbukkit-" : "spigot-") + version + ".jar"));
        } else {
            run();
        }
    }

    private static void install(Path self, Path target) throws Exception {
        System.out.println("Installing server to " + target.toAbsolutePath());
        if (target.getParent() != null)
            Files.createDirectories(target.getParent());
        Files.copy(self, target, StandardCopyOption.REPLACE_EXISTING);
        System.out.println("The server installed successfully");
    }

    private static void log(String thread, String message) {
        System.out.println("[" + LocalTime.now().format(TIME) + "] [" + thread + "/INFO]: " + message);
        System.out.flush();
    }

    private static void run() throws Exception {
        long started = System.nanoTime();
        File file = new File("server.properties");
        if (file.exists()) {
            try (Reader reader = new InputStreamReader(new FileInputStream(file), StandardCharsets.UTF_8)) {
                properties.load(reader);
            }
        }
        log("ServerMain", "Stand-in Minecraft server, Java " + System.getProperty("java.version"));
        log("Server thread", "Starting minecraft server");
        log("Server thread", "Loading properties");
        log("Server thread", "Default game type: " + properties.getProperty("gamemode", "survival").toUpperCase());
        String ip = properties.getProperty("server-ip", "");
        log("Server thread", "Starting Minecraft server on " + (ip.isEmpty() ? "*" : ip) + ":" + properties.getProperty("server-port", "25565"));
        log("Server thread", "Preparing level \"" + properties.getProperty("level-name", "world") + "\"");
        if (Boolean.parseBoolean(properties.getProperty("enable-query", "false"))) {
            int port = Integer.parseInt(properties.getProperty("query.port", "25565").trim());
            log("Server thread", "Starting GS4 status listener");
            DatagramSocket socket = new DatagramSocket(port);
            Thread query = new Thread(() -> answerQueries(socket, port), "Query Listener");
            query.setDaemon(true);
            query.start();
            log("Query Listener #1", "Query running on 0.0.0.0:" + port);
        }
        log("Server thread", String.format("Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - started) / 1e9));
        BufferedReader input = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = input.readLine()) != null) {
            String command = line.trim();
            if (command.startsWith("/"))
                command = command.substring(1);
            if (command.isEmpty())
                continue;
            String name = command.split(" ", 2)[0];
            if (name.equals("stop")) {
                break;
            } else if (name.equals("help")) {
                log("Server thread", "/help, /list, /say <message>, /stop");
            } else if (name.equals("list")) {
                log("Server thread", "There are 0 of a max of " + properties.getProperty("max-players", "20") + " players online: ");
            } else if (name.equals("say") && command.length() > 4) {
                log("Server thread", "[Server] " + command.substring(4));
            } else {
                log("Server thread", "Unknown or incomplete command, see below for error");
                log("Server thread", command + "<--[HERE]");
            }
        }
        log("Server thread", "Stopping the server");
        log("Server thread", "Stopping server");
        log("Server thread", "Saving worlds");
        System.exit(0);
    }

    /** GameSpy4: a handshake (type 9) gets a challenge token, a stat request (type 0) with that
     *  token gets the basic stat, or the full stat when the request is padded to 15 bytes. */
    private static void answerQueries(DatagramSocket socket, int port) {
        int token = new Random().nextInt(1 << 24);
        byte[] buffer = new byte[1460];
        while (true) {
            try {
                DatagramPacket packet = new DatagramPacket(buffer, buffer.length);
                socket.receive(packet);
                byte[] data = Arrays.copyOf(packet.getData(), packet.getLength());
                if (data.length < 7 || (data[0] & 0xFF) != 0xFE || (data[1] & 0xFF) != 0xFD)
                    continue;
                ByteArrayOutputStream reply = new ByteArrayOutputStream();
                reply.write(data[2]);
                reply.write(data, 3, 4);
                if (data[2] == 9) {
                    writeString(reply, Integer.toString(token));
                } else if (data[2] == 0 && data.length >= 11 && readInt(data, 7) == token) {
                    String motd = properties.getProperty("motd", "A Minecraft Server");
                    String map = properties.getProperty("level-name", "world");
                    String maxPlayers = properties.getProperty("max-players", "20");
                    if (data.length >= 15) {
                        reply.write("splitnum\0\u0080\0".getBytes(StandardCharsets.ISO_8859_1));
                        String[] pairs = { "hostname", motd, "gametype", "SMP", "game_id", "MINECRAFT", "version", "stand-in",
                            "plugins", "", "map", map, "numplayers", "0", "maxplayers", maxPlayers,
                            "hostport", Integer.toString(port), "hostip", "127.0.0.1" };
                        for (String text : pairs)
                            writeString(reply, text);
                        reply.write(0);
                        reply.write("\u0001player_\0\0".getBytes(StandardCharsets.ISO_8859_1));
                        reply.write(0);
                    } else {
                        for (String text : new String[] { motd, "SMP", map, "0", maxPlayers })
                            writeString(reply, text);
                        reply.write(port & 0xFF);
                        reply.write(port >> 8 & 0xFF);
                        writeString(reply, "127.0.0.1");
                    }
                } else {
                    continue;
                }
                socket.send(new DatagramPacket(reply.toByteArray(), reply.size(), packet.getSocketAddress()));
            } catch (Exception e) {
                log("Query Listener #1", "Query failed: " + e);
            }
        }
    }

    private static int readInt(byte[] data, int offset) {
        return (data[offset] & 0xFF) << 24 | (data[offset + 1] & 0xFF) << 16 | (data[offset + 2] & 0xFF) << 8 | (data[offset + 3] & 0xFF);
    }

    private static void writeString(ByteArrayOutputStream stream, String text) {
        byte[] bytes = text.getBytes(StandardCharsets.UTF_8);
        stream.write(bytes, 0, bytes.length);
        stream.write(0);
    }
}
