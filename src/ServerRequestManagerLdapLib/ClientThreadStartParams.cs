/*
 * Bundles one accepted socket, its settings and its Server into a single thread start argument.
 */
using System.Net.Sockets;
using Libs.LDAP;

namespace ServerRequestManagerLdapLib
{
      public class ClientThreadStartParams
        {
            public LdapServerParams Options;
            public TcpClient Tcpclientsocket;
            public Server Server;
        
        }
}
