// Stand-in for the GalnoTix application jar (source\galnotix.jar), another program that the connector downloads and runs:
// it listens on a TCP port (8080, or SERVER_PORT when set), says it has started on standard output, then stays up.
import java.net.ServerSocket;

public class GalnoTixApplication {
    public static void main(String[] args) throws Exception {
        String port = System.getenv("SERVER_PORT");
        ServerSocket server = new ServerSocket(port == null ? 8080 : Integer.parseInt(port));
        System.out.println("Started GalnoTixApplication");
        while (true) {
            server.accept().close();
        }
    }
}
