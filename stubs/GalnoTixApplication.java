// Stand-in for the GalnoTix application jar (source\galnotix.jar), another program that the connector downloads and runs:
// it listens on a TCP port (8080, or SERVER_PORT when set), says it has started on standard output (after STARTUP_DELAY
// seconds when set, as a slow start), then stays up.
import java.net.ServerSocket;

public class GalnoTixApplication {
    public static void main(String[] args) throws Exception {
        String port = System.getenv("SERVER_PORT");
        ServerSocket server = new ServerSocket(port == null ? 8080 : Integer.parseInt(port));
        String delay = System.getenv("STARTUP_DELAY");
        Thread.sleep(delay == null ? 0 : Long.parseLong(delay) * 1000);
        System.out.println("Started GalnoTixApplication");
        while (true) {
            server.accept().close();
        }
    }
}
