/* Stand-in for the native net-object library "netObjMdbExt", which is not here: a small blocking
   Modbus TCP client on POSIX sockets that exports only the entries src/NativeMethods.cs declares.
   A response is kept for GetResponse with each 16-bit field low byte first, as the _Rsp classes read it. */
#include <arpa/inet.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { SUCCESS, ERROR, PENDING, TIMEOUT, NO_CONNECTION_ERROR, CONNECTION_ERROR, INCORRECT_PARAMETER,
	MAX_RETRY, INVALID_FRAME, MODBUS_EXCEPTION, CONNECTION_RESETED };

typedef struct
{
	int sock;
	int slave;
	int timeout;
	unsigned status;
} NetObject;

typedef struct
{
	NetObject obj;
	uint16_t transaction;
	int answered;
	uint8_t code;
	uint8_t data[251];
} NetObjMdbExt;

NetObjMdbExt *NetObjMdbExtOpen(const char *IpAddress, int Port)
{
	NetObjMdbExt *p = calloc(1, sizeof *p);
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(Port) };
	p->obj.slave = 1;
	p->obj.timeout = 1000;
	p->obj.sock = socket(AF_INET, SOCK_STREAM, 0);
	if(inet_pton(AF_INET, IpAddress, &addr.sin_addr) != 1 || connect(p->obj.sock, (struct sockaddr *)&addr, sizeof addr) < 0)
	{
		close(p->obj.sock);
		p->obj.sock = -1;
		p->obj.status = CONNECTION_ERROR;
	}
	return p;
}

unsigned NetObjectClose(NetObject *o)
{
	if(o->sock < 0)
		return o->status = NO_CONNECTION_ERROR;
	close(o->sock);
	o->sock = -1;
	return o->status = SUCCESS;
}

unsigned NetObjectGetLastError(NetObject *o) { return o->status; }
int NetObjectGetModbusSlave(NetObject *o) { return o->slave; }
void NetObjectSetModbusSlave(NetObject *o, int mbs) { o->slave = mbs; }
unsigned NetObjectSetReceiveTimeout(NetObject *o, int TimeOut) { o->timeout = TimeOut; return o->status = SUCCESS; }

static unsigned receive(NetObject *o, uint8_t *buf, int len)
{
	for(int got = 0, n; got < len; got += n)
	{
		struct pollfd pfd = { o->sock, POLLIN, 0 };
		if(poll(&pfd, 1, o->timeout) <= 0)
			return TIMEOUT;
		if((n = recv(o->sock, buf + got, len - got, 0)) <= 0)
			return CONNECTION_RESETED;
	}
	return SUCCESS;
}

/* Sends the function code and len bytes of the words a, b, c (big-endian), then reads and keeps the answer. */
static unsigned request(NetObjMdbExt *p, uint8_t fct, int len, uint16_t a, uint16_t b, uint16_t c)
{
	NetObject *o = &p->obj;
	uint16_t tid = ++p->transaction;
	uint8_t frame[14] = { tid >> 8, tid, 0, 0, 0, len + 2, o->slave, fct, a >> 8, a, b >> 8, b, c >> 8, c };
	uint8_t head[7], pdu[256];
	p->answered = 0;
	if(o->sock < 0)
		return o->status = NO_CONNECTION_ERROR;
	if(send(o->sock, frame, 8 + len, MSG_NOSIGNAL) < 0)
		return o->status = CONNECTION_RESETED;
	if((o->status = receive(o, head, 7)) != SUCCESS)
		return o->status;
	int pduLen = (head[4] << 8 | head[5]) - 1;
	if(pduLen < 2 || pduLen > 253)
		return o->status = INVALID_FRAME;
	if((o->status = receive(o, pdu, pduLen)) != SUCCESS)
		return o->status;
	if((head[0] << 8 | head[1]) != tid || (pdu[0] & 0x7F) != fct)
		return o->status = INVALID_FRAME;

	int n = pduLen - 1 < 251 ? pduLen - 1 : 251, first = n;
	p->code = pdu[0];
	memset(p->data, 0, sizeof p->data);
	p->answered = 1;
	if(pdu[0] & 0x80)
	{
		if(fct == 0x2B)
			p->data[0] = 0x0E;
		p->data[fct == 0x2B] = pdu[1];
		return o->status = MODBUS_EXCEPTION;
	}
	memcpy(p->data, pdu + 1, n);
	if(fct == 3 || fct == 4)
		first = 1;
	else if(fct == 5 || fct == 6 || fct == 8 || fct == 11 || fct == 22)
		first = 0;
	for(int i = first; i + 1 < n; i += 2)
	{
		p->data[i] = pdu[i + 2];
		p->data[i + 1] = pdu[i + 1];
	}
	return o->status = SUCCESS;
}

unsigned GetResponse(NetObjMdbExt *p, uint8_t *CodeResponse, uint8_t *ResponseData)
{
	if(!p->answered)
		return ERROR;
	*CodeResponse = p->code;
	memcpy(ResponseData, p->data, sizeof p->data);
	return SUCCESS;
}

#define REQUEST(name, fct) \
	unsigned name(NetObjMdbExt *p, uint16_t a, uint16_t b) { return request(p, fct, 4, a, b, 0); }
REQUEST(ReadCoils, 1)
REQUEST(ReadDiscreteInputs, 2)
REQUEST(ReadHoldingRegisters, 3)
REQUEST(ReadInputRegisters, 4)
REQUEST(WriteSingleCoil, 5)
REQUEST(WriteSingleRegister, 6)
REQUEST(Diagnostics, 8)

unsigned ReadExceptionStatus(NetObjMdbExt *p) { return request(p, 7, 0, 0, 0, 0); }
unsigned GetCommEventCounter(NetObjMdbExt *p) { return request(p, 11, 0, 0, 0, 0); }
unsigned WriteMaskRegister(NetObjMdbExt *p, uint16_t Address, uint16_t AndMask, uint16_t OrMask)
{
	return request(p, 22, 6, Address, AndMask, OrMask);
}
unsigned ReadDeviceIdentification(NetObjMdbExt *p, uint8_t ReadDeviceIdCode, uint8_t ObjectId)
{
	return request(p, 0x2B, 3, 0x0E00 | ReadDeviceIdCode, ObjectId << 8, 0);
}
