/*
 * A record that holds a domain name and compares by Name.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory; 

public record ActiveDirectoryDomain(string Name);
