// Stand-in for the DerinCraft game, which lives outside this repository. It only
// records how the launcher started it: one line in derincraft.log in its working
// directory, naming the jar (java.class.path), that directory (user.dir) and the
// JVM's own options, such as --enable-preview.
import java.io.File;
import java.io.FileWriter;
import java.io.IOException;
import java.lang.management.ManagementFactory;

public class DerinCraft {
    public static void main(String[] args) throws IOException {
        String dir = System.getProperty("user.dir");
        try (FileWriter log = new FileWriter(new File(dir, "derincraft.log"), true)) {
            log.write("jar=" + System.getProperty("java.class.path") + " dir=" + dir
                + " jvm=" + ManagementFactory.getRuntimeMXBean().getInputArguments() + "\n");
        }
    }
}
