#!/usr/bin/env python3
"""Stand-in for a Sybedor ECR or, with --reader, for its D-Reader, on the far end of a serial line.

It answers the frames of Belrovik.Sybedor.Communication.SybedorProvider (the layout is described at the
top of SybedorProvider.cs), and only those for its own ECR number. The ECR keeps its tables in memory,
seeded from a plain data file (ecr_data.txt): it serves what is stored or was written, answers E (end)
past the capacity of a table, clears a table on delete, gives its serial number to Test, serves the
electronic journal, the CZ records, the fiscal memory and the journal 2010 in parts and deletes them,
and takes logos (BMP pictures). The D-Reader serves the statements of the same file and its card info,
which the ECR gives too.

Usage: ecr.py DATA_FILE SERIAL_PORT [--reader]
"""
import os
import sys
import tty

STX, ETX = 2, 3
ENCODING = 'cp1250'
PART_LENGTH = 200


def load(path):
    """Sections: [ecr] key=value lines, [table N capacity=C default=ROW] index;data lines,
    [journal] and [journal2010] text, [cz] TT:fields records, [fm] hex bytes,
    [statement YYYYMMDD] records, a line ---, then the receipt text."""
    sections = []
    for line in open(path, encoding='utf-8').read().splitlines():
        if line.startswith('#'):
            continue
        if line.startswith('[') and line.endswith(']'):
            sections.append((line[1:-1].split(' '), []))
        elif sections:
            sections[-1][1].append(line)
    return sections


def record(line):
    """A CZ record as the ECR gives it: its type, the length of its fields and its fields, in hex."""
    record_type, fields = line.split(':', 1)
    fields = fields.encode(ENCODING)
    return (bytes([int(record_type, 16), len(fields)]) + fields).hex().upper()


def text(lines):
    return '\n'.join(lines).strip('\n') + '\n'


def part(data, index):
    """Part `index` (from 1) of the data, None past the end."""
    chunk = data[(index - 1) * PART_LENGTH:index * PART_LENGTH]
    return chunk if index >= 1 and chunk else None


class Table:
    def __init__(self, options, lines):
        self.capacity = int(options.get('capacity', '1'))
        self.default = options.get('default', '')
        self.rows = {}
        for line in lines:
            if line.strip():
                index, row = line.split(';', 1)
                self.rows[int(index)] = row


class Device:
    def __init__(self, data_file, reader):
        self.reader = reader
        self.tables, self.statements, self.logos, self.parts = {}, [], {}, {}
        self.settings, self.journal, self.journal2010, self.cz, self.fm = {}, b'', b'', [], b''
        self.online = False
        for words, lines in load(data_file):
            name, options = words[0], dict(word.split('=', 1) for word in words[2:] if '=' in word)
            if name == 'ecr':
                self.settings = dict(line.split('=', 1) for line in lines if '=' in line)
            elif name == 'table':
                self.tables[int(words[1])] = Table(options, lines)
            elif name == 'journal':
                self.journal = text(lines).encode(ENCODING)
            elif name == 'journal2010':
                self.journal2010 = text(lines).encode(ENCODING)
            elif name == 'cz':
                self.cz = [record(line) for line in lines if line.strip()]
            elif name == 'fm':
                self.fm = bytes.fromhex(' '.join(lines))
            elif name == 'statement':
                separator = lines.index('---')
                self.statements.append((words[1], [record(line) for line in lines[:separator] if line.strip()],
                                        text(lines[separator + 1:])))
        self.number = int(self.settings['number'])

    def handle(self, code, mode, index, data):
        """The answer (status, index, data) to a frame, None for no answer."""
        if self.reader:
            return self.reader_command(code, index) if code in ('RDI', 'RDS', 'RDT') else None
        if code == 'RDI':
            # the ECR tells the info of the D-Reader's card too (MeltaVio asks it on the ECR's line)
            return self.reader_command(code, index)
        if code == 'TST':
            return 'A', 0, self.settings['serial']
        if code == 'DSP':
            self.online = False
            return None
        if code == 'ONL':
            self.online = True
            return 'A', 0, ''
        if mode in 'OL':
            if not self.online:
                return 'N', index, 'Online mode is not started.'
            self.online = mode == 'O'
            item, _, row = data.decode(ENCODING).partition(',')
            if not item.strip().isdigit():
                return 'N', index, 'Online data must start with an item index.'
            index, data = int(item), row.encode(ENCODING)
        if code[0] in 'RWTD' and code[1:].isdigit() and int(code[1:]) in self.tables:
            return self.table_command(code[0], self.tables[int(code[1:])], int(code[1:]), index, data.decode(ENCODING))
        if code in ('JRN', 'JFM', 'J10', 'JCZ', 'XCZ', 'X10'):
            return self.journal_command(code, index, data.decode(ENCODING))
        if code in ('LOG', 'LGN'):
            return self.logo_command(code, index, data)
        return 'N', index, 'Unknown command ' + code

    def table_command(self, operation, table, number, index, row):
        if operation == 'T':
            indexes = sorted(i for i in table.rows if i >= max(index, 1))
            return ('A', indexes[0], table.rows[indexes[0]]) if indexes else ('E', 0, '')
        if operation == 'D':
            table.rows.clear()
            return 'A', index, ''
        if not 1 <= index <= table.capacity:
            return 'E', index, ''
        if operation == 'W':
            table.rows[index] = row
        row = table.rows.get(index, table.default)
        if number == 13:
            # the last field of the ECR info is the length of the journal 2010, in hex
            row = row.rsplit(';', 1)[0] + ';%X' % len(self.journal2010)
        return 'A', index, row

    def journal_command(self, code, index, argument):
        if code == 'JCZ':
            return ('A', index, self.cz[index - 1]) if 1 <= index <= len(self.cz) else ('E', index, '')
        if code == 'XCZ':
            self.cz = []
            return 'A', index, ''
        if code == 'X10':
            if argument.strip() != str(len(self.journal2010)):
                return 'E', index, ''
            self.journal2010 = b''
            return 'A', index, ''
        if code == 'J10' and index == 0:
            return 'A', 0, str(len(self.journal2010))
        chunk = part({'JRN': self.journal, 'JFM': self.fm, 'J10': self.journal2010}[code], index)
        return ('A', index, chunk) if chunk is not None else ('E', index, '')

    def logo_command(self, code, index, data):
        if index > 0:
            self.parts[code] = (self.parts.get(code, b'') if index > 1 else b'') + data
            return 'A', index, ''
        logo = self.parts.pop(code, b'')
        if not logo.startswith(b'BM') or str(len(logo)) != data.decode('ascii'):
            return 'E', index, ''
        self.logos[code] = logo
        return 'A', index, ''

    def reader_command(self, code, index):
        if code == 'RDI':
            size = int(self.settings['card_size'])
            used = sum(len(''.join(records)) + len(receipt) for _, records, receipt in self.statements)
            return 'A', 0, '%d;%d;%d' % (len(self.statements), size, size - used)
        if not 1 <= index <= len(self.statements):
            return 'E', index, ''
        date, records, receipt = self.statements[index - 1]
        return 'A', index, (';'.join([date] + records) if code == 'RDS' else receipt)


def frames(buffer):
    """Takes the complete frames out of the buffer; a frame with a bad checksum gets no answer."""
    while True:
        start = buffer.find(STX)
        if start < 0:
            buffer.clear()
            return
        del buffer[:start]
        if len(buffer) < 17:
            return
        try:
            length = int(buffer[13:17].decode('ascii'), 16)
        except ValueError:
            del buffer[0]
            continue
        if len(buffer) < 20 + length:
            return
        body, tail = bytes(buffer[1:17 + length]), bytes(buffer[17 + length:20 + length])
        del buffer[:20 + length]
        if tail[2] == ETX and tail[:2] == b'%02X' % (sum(body) % 256):
            header = body[:16].decode('ascii')
            yield int(header[0:2]), header[2:5], header[5], int(header[6:12]), body[16:]


def frame(number, code, status, index, data):
    if isinstance(data, str):
        data = data.encode(ENCODING)
    body = ('%02d%s%s%s%04X' % (number, code, status, '-%05d' % -index if index < 0 else '%06d' % index, len(data))).encode('ascii') + data
    return bytes([STX]) + body + b'%02X' % (sum(body) % 256) + bytes([ETX])


def main():
    device = Device(sys.argv[1], '--reader' in sys.argv[3:])
    port = os.open(sys.argv[2], os.O_RDWR | os.O_NOCTTY)
    tty.setraw(port)
    buffer = bytearray()
    while True:
        buffer += os.read(port, 4096)
        for number, code, mode, index, data in frames(buffer):
            answer = device.handle(code, mode, index, data) if number == device.number else None
            if answer:
                os.write(port, frame(number, code, *answer))


if __name__ == '__main__':
    main()
