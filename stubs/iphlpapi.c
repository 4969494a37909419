/*
 * Stand-in for Windows' iphlpapi.dll on Linux, built into libiphlpapi.so beside the program.
 * Only the four functions that MainForm declares, read from this machine's kernel:
 * the IPv4 TCP table from /proc/net/tcp with owners from /proc/<pid>/fd, per-connection
 * statistics from netlink sock_diag (struct tcp_info), and the route from UDP probes.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <linux/errqueue.h>
#include <linux/inet_diag.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <linux/sock_diag.h>
#include <linux/tcp.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define TCP_CONNECTION_ESTATS_PATH 3
#define TCP_CONNECTION_ESTATS_BANDWIDTH 7

/* MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, pid. */
enum { ROW_STATE, ROW_LOCAL_ADDR, ROW_LOCAL_PORT, ROW_REMOTE_ADDR, ROW_REMOTE_PORT, ROW_PID, ROW_FIELDS };

/* Offsets in TCP_ESTATS_PATH_ROD_v0, forty 32-bit fields. */
enum { PATH_SMOOTHED_RTT = 27, PATH_MAX_RTT = 29, PATH_MIN_RTT, PATH_SUM_RTT, PATH_COUNT_RTT, PATH_FIELDS = 40 };

typedef struct
{
    uint64_t outbound_bandwidth, inbound_bandwidth, outbound_instability, inbound_instability;
    uint8_t outbound_bandwidth_peaked, inbound_bandwidth_peaked;
} bandwidth_rod;

/* Linux's TCP state numbers (1 ESTABLISHED ... 11 CLOSING) as MIB_TCP_STATE values. */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

struct tcp_row
{
    uint32_t field[ROW_FIELDS];
    unsigned long inode;
};

/* What this library has sampled of a connection since its collection was turned on. */
struct sampled
{
    uint32_t endpoints[4];
    uint32_t max_rtt, sum_rtt, count_rtt;
    uint64_t max_inbound, max_outbound;
    struct sampled *next;
};

static struct sampled *sampled_connections;

static void find_owners(struct tcp_row *rows, size_t count)
{
    DIR *proc = opendir("/proc"), *fds;
    struct dirent *process, *fd;
    char path[600], link[64];

    while (proc && (process = readdir(proc)))
    {
        if (!isdigit((unsigned char)process->d_name[0]))
            continue;
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        if (!(fds = opendir(path)))
            continue;
        while ((fd = readdir(fds)))
        {
            unsigned long inode;
            ssize_t length;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
            length = readlink(path, link, sizeof link - 1);
            if (length <= 0)
                continue;
            link[length] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1 || inode == 0)
                continue;
            for (size_t i = 0; i < count; i++)
                if (rows[i].inode == inode)
                    rows[i].field[ROW_PID] = (uint32_t)atoi(process->d_name);
        }
        closedir(fds);
    }
    if (proc)
        closedir(proc);
}

static int compare_rows(const void *first, const void *second)
{
    const uint32_t *a = ((const struct tcp_row *)first)->field, *b = ((const struct tcp_row *)second)->field;
    for (int i = ROW_LOCAL_ADDR; i <= ROW_REMOTE_PORT; i++)
    {
        uint32_t x = i % 2 ? ntohl(a[i]) : ntohs((uint16_t)a[i]);
        uint32_t y = i % 2 ? ntohl(b[i]) : ntohs((uint16_t)b[i]);
        if (x != y)
            return x < y ? -1 : 1;
    }
    return 0;
}

uint32_t GetExtendedTcpTable(void *table, int *size, int order, int af, int table_class, int reserved)
{
    FILE *file = fopen("/proc/net/tcp", "r");
    struct tcp_row *rows = NULL, row;
    size_t count = 0, capacity = 0;
    unsigned int local_port, remote_port, state;
    char line[512];
    int needed;

    if (!file)
        return ERROR_NOT_FOUND;
    while (fgets(line, sizeof line, file))
    {
        memset(&row, 0, sizeof row);
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu", &row.field[ROW_LOCAL_ADDR], &local_port,
                   &row.field[ROW_REMOTE_ADDR], &remote_port, &state, &row.inode) != 6)
            continue;
        /* Addresses stay as the file's hex holds them, in network order; ports go to network order. */
        row.field[ROW_STATE] = state < sizeof mib_state / sizeof mib_state[0] ? mib_state[state] : 0;
        row.field[ROW_LOCAL_PORT] = htons((uint16_t)local_port);
        row.field[ROW_REMOTE_PORT] = htons((uint16_t)remote_port);
        if (count == capacity)
            rows = realloc(rows, (capacity = capacity * 2 + 16) * sizeof row);
        rows[count++] = row;
    }
    fclose(file);

    /* The caller reads the header together with one row, so there is always room for one. */
    needed = (int)(sizeof(uint32_t) + (count ? count : 1) * sizeof row.field);
    if (!table || *size < needed)
    {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(rows, count);
    if (order)
        qsort(rows, count, sizeof row, compare_rows);
    *(uint32_t *)table = (uint32_t)count;
    for (size_t i = 0; i < count; i++)
        memcpy((char *)table + sizeof(uint32_t) + i * sizeof row.field, rows[i].field, sizeof row.field);
    free(rows);
    return 0;
}

/* Asks the kernel's socket diagnostics for the connection that the row names. */
static int read_tcp_info(const uint32_t *row, struct tcp_info *info)
{
    struct
    {
        struct nlmsghdr header;
        struct inet_diag_req_v2 request;
    } message;
    long answer[2048];
    struct nlmsghdr *reply = (struct nlmsghdr *)answer;
    int found = 0, length, fd = socket(AF_NETLINK, SOCK_DGRAM | SOCK_CLOEXEC, NETLINK_SOCK_DIAG);

    if (fd < 0)
        return 0;
    memset(&message, 0, sizeof message);
    message.header.nlmsg_len = sizeof message;
    message.header.nlmsg_type = SOCK_DIAG_BY_FAMILY;
    message.header.nlmsg_flags = NLM_F_REQUEST;
    message.request.sdiag_family = AF_INET;
    message.request.sdiag_protocol = IPPROTO_TCP;
    message.request.idiag_states = ~0u;
    message.request.idiag_ext = 1 << (INET_DIAG_INFO - 1);
    message.request.id.idiag_src[0] = row[ROW_LOCAL_ADDR];
    message.request.id.idiag_sport = (uint16_t)row[ROW_LOCAL_PORT];
    message.request.id.idiag_dst[0] = row[ROW_REMOTE_ADDR];
    message.request.id.idiag_dport = (uint16_t)row[ROW_REMOTE_PORT];
    message.request.id.idiag_cookie[0] = message.request.id.idiag_cookie[1] = INET_DIAG_NOCOOKIE;

    if (send(fd, &message, sizeof message, 0) == sizeof message && (length = recv(fd, answer, sizeof answer, 0)) > 0 &&
        NLMSG_OK(reply, length) && reply->nlmsg_type == SOCK_DIAG_BY_FAMILY)
    {
        struct inet_diag_msg *diag = NLMSG_DATA(reply);
        int attributes_length = reply->nlmsg_len - NLMSG_LENGTH(sizeof *diag);
        /* The kernel's look-up falls back to a listener on the local port: that is not the connection. */
        if (diag->id.idiag_dst[0] == row[ROW_REMOTE_ADDR] && diag->id.idiag_dport == (uint16_t)row[ROW_REMOTE_PORT])
            for (struct rtattr *attribute = (struct rtattr *)(diag + 1); RTA_OK(attribute, attributes_length);
                 attribute = RTA_NEXT(attribute, attributes_length))
                if (attribute->rta_type == INET_DIAG_INFO)
                {
                    size_t info_length = RTA_PAYLOAD(attribute) < sizeof *info ? RTA_PAYLOAD(attribute) : sizeof *info;
                    memset(info, 0, sizeof *info);
                    memcpy(info, RTA_DATA(attribute), info_length);
                    found = 1;
                }
    }
    close(fd);
    return found;
}

static struct sampled *sampled_of(const uint32_t *row)
{
    uint32_t endpoints[4] = { row[ROW_LOCAL_ADDR], row[ROW_LOCAL_PORT], row[ROW_REMOTE_ADDR], row[ROW_REMOTE_PORT] };
    struct sampled *connection;

    for (connection = sampled_connections; connection; connection = connection->next)
        if (!memcmp(connection->endpoints, endpoints, sizeof endpoints))
            return connection;
    connection = calloc(1, sizeof *connection);
    memcpy(connection->endpoints, endpoints, sizeof endpoints);
    connection->next = sampled_connections;
    return sampled_connections = connection;
}

int SetPerTcpConnectionEStats(const uint32_t *row, int type, void *rw, int rw_version, int rw_size, int offset)
{
    struct tcp_info info;

    if (!read_tcp_info(row, &info))
        return ERROR_NOT_FOUND;
    sampled_of(row);
    return 0;
}

uint32_t GetPerTcpConnectionEStats(const uint32_t *row, int type, void *rw, int rw_version, int rw_size, void *ros,
                                   int ros_version, int ros_size, void *rod, int rod_version, int rod_size)
{
    struct tcp_info info;
    struct sampled *connection;

    if (!read_tcp_info(row, &info))
        return ERROR_NOT_FOUND;
    connection = sampled_of(row);
    if (type == TCP_CONNECTION_ESTATS_PATH)
    {
        uint32_t path[PATH_FIELDS] = { 0 }, sample = info.tcpi_rtt / 1000;
        if (sample > connection->max_rtt)
            connection->max_rtt = sample;
        connection->sum_rtt += sample;
        connection->count_rtt++;
        path[PATH_SMOOTHED_RTT] = sample;
        path[PATH_MIN_RTT] = info.tcpi_min_rtt / 1000;
        path[PATH_MAX_RTT] = connection->max_rtt;
        path[PATH_SUM_RTT] = connection->sum_rtt;
        path[PATH_COUNT_RTT] = connection->count_rtt;
        memcpy(rod, path, rod_size < (int)sizeof path ? (size_t)rod_size : sizeof path);
    }
    else if (type == TCP_CONNECTION_ESTATS_BANDWIDTH)
    {
        bandwidth_rod bandwidth = { 0 };
        bandwidth.outbound_bandwidth = info.tcpi_delivery_rate * 8;
        if (info.tcpi_rcv_rtt)
            bandwidth.inbound_bandwidth = (uint64_t)info.tcpi_rcv_space * 8000000 / info.tcpi_rcv_rtt;
        if (bandwidth.outbound_bandwidth > connection->max_outbound)
            connection->max_outbound = bandwidth.outbound_bandwidth;
        if (bandwidth.inbound_bandwidth > connection->max_inbound)
            connection->max_inbound = bandwidth.inbound_bandwidth;
        bandwidth.outbound_bandwidth_peaked = bandwidth.outbound_bandwidth < connection->max_outbound;
        bandwidth.inbound_bandwidth_peaked = bandwidth.inbound_bandwidth < connection->max_inbound;
        memcpy(rod, &bandwidth, rod_size < (int)sizeof bandwidth ? (size_t)rod_size : sizeof bandwidth);
    }
    return 0;
}

static uint64_t now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* UDP probes with a growing TTL; the ICMP answers come back on the socket's error queue. */
int GetRTTAndHopCount(uint32_t destination, uint32_t *hop_count, uint32_t max_hops, uint64_t *rtt)
{
    int fd = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0), on = 1, result = 0, error = ETIMEDOUT;

    if (fd < 0)
        return 0;
    setsockopt(fd, SOL_IP, IP_RECVERR, &on, sizeof on);
    for (uint32_t ttl = 1; ttl <= max_hops && !result && error == ETIMEDOUT; ttl++)
    {
        struct sockaddr_in target = { .sin_family = AF_INET, .sin_port = htons(33434 + ttl), .sin_addr.s_addr = destination };
        uint64_t sent = now_ms();
        struct pollfd waiting = { .fd = fd };
        int hop_ttl = (int)ttl, answered = 0, remaining;

        setsockopt(fd, SOL_IP, IP_TTL, &hop_ttl, sizeof hop_ttl);
        if (sendto(fd, "", 0, 0, (struct sockaddr *)&target, sizeof target) < 0)
        {
            error = errno;
            break;
        }
        while (!answered && (remaining = (int)((int64_t)(sent + 1000) - (int64_t)now_ms())) > 0 && poll(&waiting, 1, remaining) > 0)
        {
            struct sockaddr_in probed;
            char control[512];
            struct iovec nothing = { 0 };
            struct msghdr answer = { .msg_name = &probed, .msg_namelen = sizeof probed, .msg_iov = &nothing, .msg_iovlen = 1,
                                     .msg_control = control, .msg_controllen = sizeof control };
            if (recvmsg(fd, &answer, MSG_ERRQUEUE) < 0)
                break;
            if (probed.sin_port != target.sin_port)
                continue;
            for (struct cmsghdr *header = CMSG_FIRSTHDR(&answer); header; header = CMSG_NXTHDR(&answer, header))
            {
                struct sock_extended_err *icmp = (struct sock_extended_err *)CMSG_DATA(header);
                struct sockaddr_in *sender = (struct sockaddr_in *)SO_EE_OFFENDER(icmp);
                if (header->cmsg_level != SOL_IP || header->cmsg_type != IP_RECVERR || icmp->ee_origin != SO_EE_ORIGIN_ICMP)
                    continue;
                answered = 1;
                /* Port unreachable from the destination: reached. Time exceeded: one more hop. */
                if (icmp->ee_type == 3 && icmp->ee_code == 3 && sender->sin_addr.s_addr == destination)
                {
                    *hop_count = ttl;
                    *rtt = now_ms() - sent;
                    result = 1;
                }
                else if (icmp->ee_type != 11)
                    error = icmp->ee_errno;
            }
        }
    }
    close(fd);
    if (!result)
        errno = error;
    return result;
}
