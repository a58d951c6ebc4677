# Sourced by ./run inside the network namespace: ssh-agent on the socket the OpenSSH wrappers use, standing in
# for the SSH agent of Bitwarden Desktop (whose stand-in adds the vault's keys to it).
export IP_AGENT_SOCK=${IP_AGENT_SOCK:-$HOME/.bitwarden-ssh-agent.sock}
rm -f "$IP_AGENT_SOCK"
ssh-agent -D -a "$IP_AGENT_SOCK" >/dev/null &
for i in $(seq 50); do [ -S "$IP_AGENT_SOCK" ] && break; sleep 0.1; done
